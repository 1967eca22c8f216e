// Stand-in for the device part of Xamarin.Essentials (served only as a reference assembly whose
// members throw off a phone): preferences kept in a file of the app's data folder, the host's
// 360x640 portrait screen, and the browser, e-mail and share sheets printed as what the phone
// would open.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Assembly.GetEntryAssembly()?.GetName().Name ?? "app",
            "preferences.txt");

        static Dictionary<string, string> Read()
        {
            return File.Exists(FilePath)
                ? File.ReadAllLines(FilePath).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1])
                : new Dictionary<string, string>();
        }

        public static bool ContainsKey(string key) => Read().ContainsKey(key);

        /// <summary>
        /// Only a bool Set is declared, with no Get, Remove or Clear; the real Preferences has
        /// these for several value types.
        /// </summary>
        public static void Set(string key, bool value)
        {
            var values = Read();
            values[key] = value.ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, values.Select(p => p.Key + "=" + p.Value));
        }
    }

    public enum DisplayOrientation
    {
        Unknown,
        Portrait,
        Landscape
    }

    /// <summary>
    /// Carries only the orientation; the real DisplayInfo also gives width, height, density and
    /// rotation.
    /// </summary>
    public struct DisplayInfo
    {
        public DisplayInfo(DisplayOrientation orientation)
        {
            Orientation = orientation;
        }

        public DisplayOrientation Orientation { get; }
    }

    public class DisplayInfoChangedEventArgs : EventArgs
    {
        public DisplayInfoChangedEventArgs(DisplayInfo displayInfo)
        {
            DisplayInfo = displayInfo;
        }

        public DisplayInfo DisplayInfo { get; }
    }

    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo { get; } = new DisplayInfo(DisplayOrientation.Portrait);

        // The host's screen never turns.
        public static event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }
    }

    public static class Browser
    {
        public static Task OpenAsync(string uri)
        {
            Console.WriteLine("[browser] opens " + uri);
            return Task.CompletedTask;
        }
    }

    public static class Email
    {
        public static Task ComposeAsync(string subject, string body, params string[] to)
        {
            Console.WriteLine("[e-mail] to " + string.Join(", ", to) + ": " + subject + " / " + body);
            return Task.CompletedTask;
        }
    }

    public static class Share
    {
        public static Task RequestAsync(string text, string title)
        {
            Console.WriteLine("[share] " + title + ": " + text);
            return Task.CompletedTask;
        }
    }
}
