/*
 * Runs LoginManager against the test backend with the two login configurations, Ralsaren, which
 * checks modules, and Servicios, which checks profiles. Each configuration routes its success and
 * error callbacks into one TaskCompletionSource, and Login awaits it with a timeout. A test
 * therefore receives either the saved login object or the error value. After a Ralsaren login,
 * CheckLogin is compared against the saved login for user, password and age until the login is
 * deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using weldeLix.Services.FileStorage;
using weldeLix.Services.InternetConnection;
using weldeLix.Services.Login;
using weldeLix.Services.Login.LoginRalsaren;
using weldeLix.Services.Login.LoginServicios;
using Xunit;

namespace weldeLix.Tests
{
    public class LoginTests
    {
        /// <summary>
        /// TrySetResult keeps only the first callback's value, whether a saved login or an error. A
        /// new test instance gets a new source.
        /// </summary>
        readonly TaskCompletionSource<object> outcome = new TaskCompletionSource<object>();

        public LoginTests()
        {
            Forms.Start();
        }

        /// <summary>
        /// The check passes only when the user has a module coded ALMACEN, and it returns an empty
        /// message.
        /// </summary>
        LoginConfigRalsaren Ralsaren() => new LoginConfigRalsaren(
            auth => Task.FromResult((auth.Modulos.Any(m => m.CodigoModulo == "ALMACEN"), "")),
            login => outcome.TrySetResult(login),
            (error, message) => outcome.TrySetResult(error));

        /// <summary>
        /// The check passes only when a profile has the code ALMACEN, and "(ALMACEN)" is the
        /// message passed along with a refusal.
        /// </summary>
        LoginConfigServicios Servicios() => new LoginConfigServicios(
            auth => Task.FromResult((auth.ProfilesData.Any(p => p.ProfileCode == "ALMACEN"), "(ALMACEN)")),
            login => outcome.TrySetResult(login),
            (error, message) => outcome.TrySetResult(error),
            "weldeLix.Tests");

        /// <summary>
        /// SetLoginConfig must come before Login. Login is not awaited; its outcome arrives through
        /// the callbacks.
        /// </summary>
        async Task<object> Login(ILoginConfig config, string user, string pass)
        {
            LoginManager.Instance.SetLoginConfig(config);
            LoginManager.Instance.Login(user, pass);
            return await outcome.Task.Timeout();
        }

        [Fact]
        public async Task RalsarenLoginIsSavedAndCheckLoginComparesWithIt()
        {
            await Backend.Connect();

            var saved = Assert.IsType<SavedLoginRalsaren>(await Login(Ralsaren(), "ana", "1234"));

            Assert.Equal("ana", saved.UserAuth.CodDirectorioActivo);
            // The name "ana" does not appear in the raw text of user.gd.
            Assert.DoesNotContain("ana", File.ReadAllText(FileManager.Instance.GetPlatformFilePath("user.gd")));
            // With a one-day window the fresh login is Ok. The wrong password gives PassChanged,
            // another user gives UserChanged, and a zero window gives SavedLoginExpired.
            Assert.Equal(LoginManager.LoginCheckResult.Ok, (await LoginManager.Instance.CheckLogin("ana", "1234", TimeSpan.FromDays(1))).Item1);
            Assert.Equal(LoginManager.LoginCheckResult.PassChanged, (await LoginManager.Instance.CheckLogin("ana", "otra")).Item1);
            Assert.Equal(LoginManager.LoginCheckResult.UserChanged, (await LoginManager.Instance.CheckLogin("luis", "1234")).Item1);
            Assert.Equal(LoginManager.LoginCheckResult.SavedLoginExpired, (await LoginManager.Instance.CheckLogin("ana", "1234", TimeSpan.Zero)).Item1);
            Assert.Equal("ana", (await LoginManager.Instance.GetLastLogin()).User);

            // After deletion, any check returns NoLoginSaved.
            LoginManager.Instance.DeleteSavedLogin();
            Assert.Equal(LoginManager.LoginCheckResult.NoLoginSaved, (await LoginManager.Instance.CheckLogin("ana", "1234")).Item1);
        }

        [Fact]
        public async Task ServiciosLoginSavesTheUserWithItsProfiles()
        {
            await Backend.Connect();

            var saved = Assert.IsType<SavedLoginServicios>(await Login(Servicios(), "ana", "1234"));

            Assert.Equal("ana", saved.UserAuthServicios.Code);
            Assert.Equal("ALMACEN", saved.UserAuthServicios.ProfilesData.Single().ProfileCode);
            Assert.Equal(LoginManager.LoginCheckResult.Ok, (await LoginManager.Instance.CheckLogin("ana", "1234")).Item1);
        }

        [Fact]
        public async Task AWrongPasswordAndARefusingCheckAreReportedApart()
        {
            await Backend.Connect();

            // A wrong password is reported as UserPass, apart from a refusal by the check.
            Assert.Equal(LoginManager.LoginErrorType.UserPass, await Login(Servicios(), "ana", "mal"));
            var refused = new TaskCompletionSource<string>();
            // This check always refuses. The error callback joins the error and the message,
            // giving "LoginCheckValidityFailure (ALMACEN)".
            LoginManager.Instance.SetLoginConfig(new LoginConfigServicios(
                auth => Task.FromResult((false, "(ALMACEN)")), login => refused.TrySetResult("ok"), (error, message) => refused.TrySetResult(error + " " + message), "weldeLix.Tests"));
            LoginManager.Instance.Login("luis", "abcd");
            Assert.Equal("LoginCheckValidityFailure (ALMACEN)", await refused.Task.Timeout());
        }

        [Fact]
        public async Task OfflineLoginGivesInternetIssues()
        {
            await Backend.Connect();
            var (connected, type) = (InternetConnectionManager.Instance.Connected, InternetConnectionManager.Instance.ConnectionType);
            // Offline, the login fails with InetIssues. The finally block restores the saved
            // connectivity.
            Forms.Connectivity(false, null);
            try
            {
                Assert.Equal(LoginManager.LoginErrorType.InetIssues, await Login(Ralsaren(), "ana", "1234"));
            }
            finally
            {
                Forms.Connectivity(connected, type);
            }
        }
    }
}
