// Stand-in for a phone's Xamarin.Forms platform (no Forms platform for Linux is served): the
// main thread is a loop of its own, animations tick on it, timers post to it, and views are
// measured by the length of their text.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsHost
{
    /// <summary>
    /// The phone's main thread: runs what is posted to it, one at a time.
    /// </summary>
    public class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        public MainLoop()
        {
            Thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var action in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Failed?.Invoke(e);
                    }
                }
            }) { IsBackground = true, Name = "main" };
            Thread.Start();
        }

        public Thread Thread { get; }

        public event Action<Exception> Failed;

        public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Thread)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                queue.Add(() =>
                {
                    try
                    {
                        d(state);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
        }

        public void Send(Action action) => Send(_ => action(), null);
    }

    class LoopTicker : Ticker
    {
        readonly MainLoop loop;
        Timer timer;

        public LoopTicker(MainLoop loop)
        {
            this.loop = loop;
        }

        protected override void EnableTimer() => timer = new Timer(_ => loop.Post(__ => SendSignals(), null), null, 0, 16);

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    class PlatformServices : IPlatformServices
    {
        readonly MainLoop loop;

        public PlatformServices(MainLoop loop)
        {
            this.loop = loop;
        }

        public bool IsInvokeRequired => Thread.CurrentThread != loop.Thread;

        /// <summary>
        /// Always Light, whatever theme a real platform would read from the system settings.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => "FormsHost";

        public void BeginInvokeOnMainThread(Action action) => loop.Post(_ => action(), null);

        public Ticker CreateTicker() => new LoopTicker(loop);

        /// <summary>
        /// Every assembly of the app, as a phone's package holds them, so DependencyService finds
        /// the registrations of libraries not yet used.
        /// </summary>
        public Assembly[] GetAssemblies()
        {
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                try
                {
                    Assembly.LoadFrom(file);
                }
                catch (BadImageFormatException)
                {
                }
            }
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: case NamedSize.Caption: return 12;
                case NamedSize.Medium: case NamedSize.Body: return 16;
                case NamedSize.Large: case NamedSize.Subtitle: return 20;
                case NamedSize.Title: case NamedSize.Header: return 24;
                default: return 14;
            }
        }

        /// <summary>
        /// Every name gives Color.Default here, whereas a real platform maps named colours to its
        /// own colours.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new WebClient().OpenReadTaskAsync(uri);

        public IIsolatedStorageFile GetUserStoreForApplication() => new Storage();

        public void OpenUriAction(Uri uri) => Console.WriteLine("[browser] opens " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => loop.Post(__ =>
            {
                if (!callback())
                {
                    timer.Dispose();
                }
            }, null), null, interval, interval);
        }

        public void QuitApplication() => Environment.Exit(0);

        /// <summary>
        /// A text is as wide as its characters and wraps at the width it is given; an image is a
        /// 40-unit square.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            if (view is Image || view is ImageButton)
            {
                return new SizeRequest(new Size(40, 40));
            }
            var fontSize = view is IFontElement font && font.FontSize > 0 ? font.FontSize : 14;
            var text = view.GetType().GetProperty("Text")?.GetValue(view) as string ?? string.Empty;
            // Text is measured rather than rendered: 10 characters at size 14 are 84 wide; under a
            // width constraint of 50 the view is 50 wide, wraps to ceil(84 / 50) = 2 lines, and is
            // 14 * 1.3 * 2 = 36.4 high.
            var textWidth = Math.Max(1, text.Length) * fontSize * 0.6;
            var width = Math.Min(textWidth, widthConstraint);
            var lines = Math.Ceiling(textWidth / Math.Max(width, 1));
            return new SizeRequest(new Size(width, fontSize * 1.3 * lines));
        }

        /// <summary>
        /// The application's storage, a folder of the machine's data folder.
        /// </summary>
        class Storage : IIsolatedStorageFile
        {
            static string FullPath(string path) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FormsHost", path);

            public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(FullPath(path)));

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(FullPath(path)));

            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(FullPath(path)));

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTime(FullPath(path))));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(File.Open(FullPath(path), mode, access));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(File.Open(FullPath(path), mode, access, share));
        }
    }

    class SystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// Returns an empty dictionary, so the Device.Styles resources that a real platform
        /// supplies are absent.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>
    /// Application.Properties live in memory for the run.
    /// </summary>
    class PropertiesDeserializer : IDeserializer
    {
        public Task<System.Collections.Generic.IDictionary<string, object>> DeserializePropertiesAsync() =>
            Task.FromResult<System.Collections.Generic.IDictionary<string, object>>(new System.Collections.Generic.Dictionary<string, object>());

        /// <summary>
        /// Saving is ignored, unlike on a device, where saved Properties come back on the next
        /// start.
        /// </summary>
        public Task SerializePropertiesAsync(System.Collections.Generic.IDictionary<string, object> properties) => Task.CompletedTask;
    }
}
