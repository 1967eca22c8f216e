// Stand-in for the weldeLix back end: serves http://127.0.0.1:PORT/ until it is stopped.
// Usage: weldeLixServer [PORT] [DATAFILE]; PORT falls back to WELDELIX_PORT, then 5080.
using System;
using System.IO;
using System.Threading;

namespace weldeLixServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            var port = int.Parse(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("WELDELIX_PORT") ?? "5080");
            var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            new Server(port, dataFile).Start();
            Console.WriteLine($"weldeLix server stand-in on http://127.0.0.1:{port}/ with {dataFile}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
