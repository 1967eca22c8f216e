/*
 * Drives LoginControl through the FormsHost Host, using text commands such as tap, type and wait,
 * and reads named labels and layout elements from the page. The first test starts the example App
 * against the test backend and checks each error message in turn. It then checks a successful
 * login and a repeat login served from the saved login without a new /login request. The second
 * test builds the control directly with its bindable properties and checks the missing-check
 * error, the exit button, switching the language and the landscape layout.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using FormsHost;
using weldeLix.Services.Login;
using weldeLix.Services.Login.Control;
using Xamarin.Forms;
using Xunit;

namespace weldeLix.Tests
{
    public class LoginControlTests
    {
        public LoginControlTests()
        {
            Forms.Start();
        }

        static string Text(Page page, string name) => page.FindByName<Label>(name).Text;

        [Fact]
        public void TheExampleLogsInOnlyWithAUserTheRightPasswordAndPermission()
        {
            // Set before the host starts the App, together with FirstStart and the registration
            // counter read below.
            Environment.SetEnvironmentVariable("WELDELIX_SERVER", Backend.Url);
            Backend.FirstStart();
            var registrations = Backend.Server.Registrations;
            var host = Forms.Start(() => new Example.App());
            host.Do("wait 1");
            // Starting the App makes exactly one new registration on the server.
            Assert.Equal(registrations + 1, Backend.Server.Registrations);
            var page = Assert.IsType<LoginControl>(host.TopPage);
            SavedLogin logged = null;
            page.OnLoginOk = login => logged = login;
            Assert.Equal("INICIAR SESIÓN", Text(page, "loginTitle"));

            // An empty user is reported before any credentials are sent.
            host.Do("tap Entrar");
            Assert.Equal("Necesario usuario", Text(page, "errorLabel"));
            host.Do("type USUARIO ana", "type CONTRASEÑA mal", "tap Entrar", "wait 1");
            Assert.Equal("Usuario o contraseña incorrectos", Text(page, "errorLabel"));
            // Luis has the right password but lacks the ALMACEN permission, so the message names
            // the missing module.
            host.Do("type USUARIO luis", "type CONTRASEÑA abcd", "tap Entrar", "wait 1");
            Assert.Equal("El usuario no tiene permiso para usar esta app (ALMACEN)", Text(page, "errorLabel"));
            host.Do("type USUARIO ana", "type CONTRASEÑA 1234", "tap Entrar", "wait 1");
            Assert.Equal("ana", logged?.User);

            // The saved login lets the same user in again without asking the server.
            logged = null;
            // Counts /login requests so the repeat login can be shown to send none.
            var logins = Backend.Server.Requests.Count(r => r.StartsWith("/login"));
            host.Do("tap Entrar", "wait 1");
            Assert.Equal("ana", logged?.User);
            Assert.Equal(logins, Backend.Server.Requests.Count(r => r.StartsWith("/login")));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public async Task ItsPropertiesChangeThePageAndAMissingCheckIsReported()
        {
            await Backend.Connect();
            Backend.FirstStart();
            LoginControl page = null;
            var exited = false;
            var host = Forms.Start(() => new Application
            {
                MainPage = new NavigationPage(page = new LoginControl
                {
                    LoginType = LoginTypes.Ralsaren,
                    UIColor = "#FF0000",
                    TextColor = "#00FF00",
                    LoginImage = "logo.png",
                    ExitImage = "salir.png",
                    OnExitClick = () => exited = true
                })
            });
            host.Do("wait 1");

            // Built without a login check, the page shows the usage error and hides mainLayout.
            Assert.StartsWith("Hay algun error en la forma de usar el login: ", Text(page, "registerLabel"));
            Assert.False(page.FindByName<StackLayout>("mainLayout").IsVisible);
            host.Do("tap salir");
            Assert.True(exited);
            exited = false;
            // With OnExitClick cleared, tapping exit does nothing.
            page.OnExitClick = null;
            host.Do("tap salir");
            Assert.False(exited);

            // Setting Lang to en_US switches the title and placeholder texts.
            page.Lang = "en_US";
            Assert.Equal("SIGN IN", Text(page, "loginTitle"));
            Assert.Equal("USER", page.FindByName<Entry>("userEntry").Placeholder);

            Assert.Equal(new GridLength(0), page.FindByName<ColumnDefinition>("column1").Width);
            // Before layout, column1 is zero-width. A 640×360 landscape layout makes it one star
            // wide and keeps row1 at zero height.
            host.App.MainPage.Layout(new Rectangle(0, 0, 640, 360));
            Assert.Equal(new GridLength(1, GridUnitType.Star), page.FindByName<ColumnDefinition>("column1").Width);
            Assert.Equal(new GridLength(0), page.FindByName<RowDefinition>("row1").Height);
            var exit = page.FindByName<ImageButton>("exitButton");
            // The 40×40 button sits at x 600, so its right edge meets the page width of 640, 10
            // units below the top.
            Assert.Equal(new Rectangle(600, 10, 40, 40), exit.Bounds);
        }
    }
}
