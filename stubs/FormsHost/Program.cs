// Stand-in for the phone: starts the app named on the command line and reads the user's
// commands from standard input, one a line.
using System;
using System.Linq;
using Xamarin.Forms;

namespace FormsHost
{
    static class Program
    {
        static void Main(string[] args)
        {
            var name = args.FirstOrDefault() ?? "Game5S";
            var appType = AppDomain.CurrentDomain.Load(name).GetTypes().Single(t => typeof(Application).IsAssignableFrom(t));
            var host = Host.Start(() => (Application)Activator.CreateInstance(appType));
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.WriteLine("> " + line);
                host.Do(line);
            }
            Environment.Exit(0);
        }
    }
}
