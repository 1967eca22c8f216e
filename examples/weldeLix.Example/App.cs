using System;
using System.Linq;
using System.Threading.Tasks;
using weldeLix.Services.Login.Control;
using weldeLix.Services.Navigation;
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
            RequestManager.Instance.ConfigureServer(new ExampleServerConfig());
            NavigationManager.Instance.SetRootPage(new LoginControl
            {
                LoginType = Environment.GetEnvironmentVariable("WELDELIX_LOGIN") == "Servicios" ? LoginTypes.Servicios : LoginTypes.Ralsaren,
                ProductName = "weldeLix.Example",
                LoginCheckRalsaren = auth => Task.FromResult(auth.Modulos?.Any(m => m.CodigoModulo == Module) == true ? (true, "") : (false, $"({Module})")),
                LoginCheckServicios = auth => Task.FromResult(auth.ProfilesData?.Any(p => p.ProfileCode == Module) == true ? (true, "") : (false, $"({Module})")),
                OnLoginOk = login => Console.WriteLine($"[example] logged in: {login.User}")
            });
        }
    }
}
