/*
 * Starts the example app. The constructor points the request layer at the example server, then
 * shows a LoginControl whose checks let a user in only if the ALMACEN code appears among their
 * modules or profiles. A successful login runs Synchronize. Synchronize hooks console output to
 * the shared DataSyncManager's events, configures it with ExampleSyncConfig and starts the master
 * download. When the masters end, a manual sync runs; when a normal sync ends, each table's row
 * count is printed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using weldeLix.Services.DatabaseConnection;
using weldeLix.Services.Login.Control;
using weldeLix.Services.Navigation;
using weldeLix.Services.Synchronization;
using weldeLix.Services.WebRequests;
using Xamarin.Forms;

namespace weldeLix.Example
{
    /// <summary>
    /// Logs in with LoginControl against the configured server; WELDELIX_LOGIN chooses the login
    /// type (Ralsaren, the default, or Servicios). Only users with the ALMACEN module may enter.
    /// </summary>
    public class App : Application
    {
        public const string Module = "ALMACEN";

        public App()
        {
            // The server is configured before the login page exists, so the login's requests
            // already go to ExampleServerConfig's URL.
            RequestManager.Instance.ConfigureServer(new ExampleServerConfig());
            NavigationManager.Instance.SetRootPage(new LoginControl
            {
                LoginType = Environment.GetEnvironmentVariable("WELDELIX_LOGIN") == "Servicios" ? LoginTypes.Servicios : LoginTypes.Ralsaren,
                ProductName = "weldeLix.Example",
                LoginCheckRalsaren = auth => Task.FromResult(auth.Modulos?.Any(m => m.CodigoModulo == Module) == true ? (true, "") : (false, $"({Module})")),
                LoginCheckServicios = auth => Task.FromResult(auth.ProfilesData?.Any(p => p.ProfileCode == Module) == true ? (true, "") : (false, $"({Module})")),
                OnLoginOk = async login =>
                {
                    Console.WriteLine($"[example] logged in: {login.User}");
                    await Synchronize();
                }
            });
        }

        /// <summary>
        /// Downloads the masters, then runs a manual sync, and prints what the sync reports and
        /// how many rows each table holds.
        /// </summary>
        public static async Task Synchronize()
        {
            var sync = DataSyncManager.Instance;
            var config = new ExampleSyncConfig();
            sync.OnTypeDownloaded.Subscribe(d => Console.WriteLine($"[sync] {d.type.Name}: {d.elements.Count} rows"));
            // c.type is a generic type such as List<DO_Producto>, and its first type argument
            // gives the table name, DO_Producto.
            sync.OnCountExecuted.Subscribe(c => Console.WriteLine($"[sync] count {c.type.GetGenericArguments().First().Name}: {c.count}"));
            sync.OnDownloadProcessEnded.Subscribe(async process =>
            {
                Console.WriteLine($"[sync] {process} ended");
                if (process == DataSyncManager.SyncProcess.Masters)
                {
                    Console.WriteLine($"[sync] manual sync: {await sync.ExecuteManualSync()}");
                }
                else if (process == DataSyncManager.SyncProcess.NormalSync)
                {
                    foreach (var type in ExampleSyncConfig.Types)
                    {
                        Console.WriteLine($"[sync] {type.Name} holds {await DatabaseManager.GetQueryResult(config.DatabaseName, $"SELECT COUNT(*) FROM {type.Name}")} rows");
                    }
                }
            });
            // The handlers are subscribed above, before configuring and starting, so the events of
            // this download reach them.
            await sync.ConfigureSync(config);
            Console.WriteLine($"[sync] master download: {await sync.StartMasterDownload()}");
        }
    }
}
