using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using weldeLix.Services.Registration;
using weldeLix.Services.WebRequests;

namespace weldeLix.Tests
{
    /// <summary>
    /// The back-end stand-in, started in process on a free port, and the example's server
    /// settings pointed at it.
    /// </summary>
    public static class Backend
    {
        static readonly Lazy<weldeLixServer.Server> server = new Lazy<weldeLixServer.Server>(() => StartServer());

        public static weldeLixServer.Server Server => server.Value;

        public static string Url => $"http://127.0.0.1:{Server.Port}/";

        public static weldeLixServer.Server StartServer()
        {
            var started = new weldeLixServer.Server(weldeLixServer.Server.FreePort(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            started.Start();
            return started;
        }

        /// <summary>
        /// Configures RequestManager as the example does, against the server stand-in, and makes
        /// sure the device is registered.
        /// </summary>
        public static async Task Connect(string apiKey = null)
        {
            Environment.SetEnvironmentVariable("WELDELIX_SERVER", Url);
            RequestManager.Instance.ConfigureServer(new Config(Url, apiKey ?? "weldelix-example-key"));
            var registered = new TaskCompletionSource<bool>();
            await RegistrationManager.Instance.Register(() => registered.TrySetResult(true), (e, r, m) => registered.TrySetException(new Exception($"{e} {r} {m}")));
            await registered.Task.Timeout();
        }

        /// <summary>
        /// The app's first start on this phone: no token in memory, so registration goes to the
        /// server.
        /// </summary>
        public static void FirstStart()
        {
            typeof(RegistrationManager).GetField("_apiToken", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(RegistrationManager.Instance, null);
        }

        public static async Task<T> Timeout<T>(this Task<T> task, int seconds = 10)
        {
            if (await Task.WhenAny(task, Task.Delay(seconds * 1000)) != task)
            {
                throw new TimeoutException();
            }
            return await task;
        }

        public class Config : Example.ExampleServerConfig
        {
            readonly string url;
            readonly string apiKey;

            public Config(string url, string apiKey)
            {
                this.url = url;
                this.apiKey = apiKey;
            }

            public override string ApiKey => apiKey;
            public override string GetCurrentServerUrl() => url;
        }

        /// <summary>
        /// A back end that answers every request with the same status, body and headers.
        /// </summary>
        public static string Fixed(int status, string body, bool signed, int delayMilliseconds = 0)
        {
            var port = weldeLixServer.Server.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    await Task.Delay(delayMilliseconds);
                    context.Response.StatusCode = status;
                    if (signed)
                    {
                        context.Response.Headers["signature"] = Tools.Security.Sha256(body + "weldelix-example-key");
                    }
                    var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            return $"http://127.0.0.1:{port}/";
        }
    }
}
