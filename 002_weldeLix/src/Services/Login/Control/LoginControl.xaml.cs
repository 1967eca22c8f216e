/*
 * A Xamarin.Forms login page that first registers the device through RegistrationManager, then
 * configures LoginManager for the chosen LoginType and lets the user sign in. The page's bindable
 * properties supply the check delegates, product name, validity period and success callback, plus
 * appearance values whose change handlers write straight onto named XAML elements. The constructor
 * starts registration. On success, _Registration_OK shows the main layout, and _LoadLastLogin
 * installs a Ralsaren or Servicios config whose callbacks are _OnLoginOK and _OnLoginError, then
 * fills in the last saved user name. Pressing login hides the button behind a spinner until one of
 * those callbacks, or the empty-user branch, restores it. Text is Spanish when Lang is "es_ES" and
 * English for any other value.
 */
using weldeLix.Models.DOs;
using weldeLix.Services.Login.LoginRalsaren;
using weldeLix.Services.Login.LoginServicios;
using weldeLix.Services.Registration;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace weldeLix.Services.Login.Control


{
    public partial class LoginControl : ContentPage
    {
        #region Logic
        /// <summary>
        /// Delegate used only when LoginType is Servicios; _LoadLastLogin needs both it and
        /// ProductName to be non-null, otherwise it reports LoginImproperlyUsed. Its (bool, string)
        /// result is passed unchanged back to LoginConfigServicios through _LoginCheckServicios.
        /// </summary>
        public static readonly BindableProperty LoginCheckServiciosProperty =
            BindableProperty.Create(propertyName: "LoginCheckServicios",
                returnType: typeof(Func<DO_UserAuthServicios, Task<(bool, string)>>),
                declaringType: typeof(LoginControl),
                defaultValue: null);

        public Func<DO_UserAuthServicios, Task<(bool, string)>> LoginCheckServicios
        {
            get { return (Func<DO_UserAuthServicios, Task<(bool, string)>>)GetValue(LoginCheckServiciosProperty); }
            set { SetValue(LoginCheckServiciosProperty, value); }
        }


        /// <summary>
        /// Passed as the fourth argument to LoginConfigServicios; it is required only for the
        /// Servicios login type and is ignored otherwise.
        /// </summary>
        public static readonly BindableProperty ProductNameProperty =
            BindableProperty.Create(propertyName: "ProductName",
                returnType: typeof(string),
                declaringType: typeof(LoginControl),
                defaultValue: null);

        public string ProductName
        {
            get { return (string)GetValue(ProductNameProperty); }
            set { SetValue(ProductNameProperty, value); }
        }


        /// <summary>
        /// Delegate required when LoginType is Ralsaren; it is called through _LoginCheckRalsaren
        /// and _CheckLoginValidity, which read the property again at call time, so a later
        /// rebinding takes effect.
        /// </summary>
        public static readonly BindableProperty LoginCheckRalsarenProperty =
            BindableProperty.Create(propertyName: "LoginCheckRalsaren",
                returnType: typeof(Func<DO_UserAuth, Task<(bool, string)>>),
                declaringType: typeof(LoginControl),
                defaultValue: null);

        public Func<DO_UserAuth, Task<(bool, string)>> LoginCheckRalsaren
        {
            get { return (Func<DO_UserAuth, Task<(bool, string)>>)GetValue(LoginCheckRalsarenProperty); }
            set { SetValue(LoginCheckRalsarenProperty, value); }
        }


        /// <summary>
        /// Success callback invoked by _OnLoginOK with the SavedLogin after the button and spinner
        /// are restored; leaving it unbound is tolerated because the call is null-conditional.
        /// </summary>
        public static readonly BindableProperty OnLoginOkProperty =
                BindableProperty.Create(propertyName: "OnLoginOk",
                returnType: typeof(Action<SavedLogin>),
                declaringType: typeof(LoginControl),
                defaultValue: null);

        /// <summary>
        /// Matches runs of whitespace; replacing them with "" removes every space, tab and newline
        /// from the user name, so " jo hn " is sent as "john".
        /// </summary>
        readonly Regex _RegexReplaceWhite;
        public Action<SavedLogin> OnLoginOk
        {
            get { return (Action<SavedLogin>)GetValue(OnLoginOkProperty); }
            set { SetValue(OnLoginOkProperty, value); }
        }

        /// <summary>
        /// The default of -1 means CheckLogin is called without a period. Any other value is passed
        /// as whole days, so 7 becomes a TimeSpan of seven days, and 0 is passed as a zero-length
        /// period.
        /// </summary>
        public static readonly BindableProperty LoginValidityDaysProperty =
            BindableProperty.Create(propertyName: "LoginValidityDays",
                returnType: typeof(int),
                declaringType: typeof(LoginControl),
                defaultValue: -1);

        public int LoginValidityDays
        {
            get { return (int)GetValue(LoginValidityDaysProperty); }
            set { SetValue(LoginValidityDaysProperty, value); }
        }
        #endregion

        #region XAML
        #region TextColor

        /// <summary>
        /// Hex colour string for the login button's text, parsed by Color.FromHex in
        /// TextColorChanged.
        /// </summary>
        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create(propertyName: "TextColor",
                returnType: typeof(string),
                declaringType: typeof(LoginControl),
                defaultValue: "FFF",
                propertyChanged: TextColorChanged);
        public string TextColor
        {
            get { return (string)GetValue(TextColorProperty); }
            set { SetValue(TextColorProperty, value); }
        }

        /// <summary>
        /// Affects only loginButton; other labels keep their XAML colours.
        /// </summary>
        static void TextColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var obj = (LoginControl)bindable;
            var color = Color.FromHex((string)newValue);
            obj.loginButton.TextColor = color;
        }
        #endregion

        #region Lang
        /// <summary>
        /// Language code checked only for equality with "es_ES"; any other value, including null,
        /// selects English. Message methods test Lang when they run, so later messages follow the
        /// current value.
        /// </summary>
        public static readonly BindableProperty LangProp =
            BindableProperty.Create(propertyName: "Lang",
                returnType: typeof(string),
                declaringType: typeof(LoginControl),
                defaultValue: "es_ES",
                propertyChanged: _OnLangChange);


        public string Lang
        {
            get { return (string)GetValue(LangProp); }
            set { SetValue(LangProp, value); }
        }

        /// <summary>
        /// Updates only the title, the two placeholders and the button text; a message already
        /// shown in errorLabel or registerLabel keeps its language until it is rewritten.
        /// </summary>
        private static void _OnLangChange(BindableObject bindable, object oldValue, object newValue)
        {
            var t = (LoginControl)bindable;
            var langStr = (string)newValue;

            if (langStr == "es_ES")
            {
                t.loginTitle.Text = "INICIAR SESIÓN";
                t.userEntry.Placeholder = "USUARIO";
                t.passEntry.Placeholder = "CONTRASEÑA";
                t.loginButton.Text = "Entrar";
            }
            else
            {
                t.loginTitle.Text = "SIGN IN";
                t.userEntry.Placeholder = "USER";
                t.passEntry.Placeholder = "PASSWORD";
                t.loginButton.Text = "Login";
            }
        }
        #endregion

        #region ExitImage
        /// <summary>
        /// File name turned into an ImageSource for exitButton when the value changes.
        /// </summary>
        public static readonly BindableProperty _ExitImage =
            BindableProperty.Create(propertyName: "ExitImage",
                returnType: typeof(string),
                declaringType: typeof(LoginControl),
                defaultValue: null,
                propertyChanged: _OnExitImageChanged);

        public string ExitImage
        {
            get { return (string)GetValue(_ExitImage); }
            set { SetValue(_ExitImage, value); }
        }

        static void _OnExitImageChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var obj = (LoginControl)bindable;
            var img = ImageSource.FromFile((string)newValue);
            obj.exitButton.Source = img;
        }
        #endregion

        #region OnExitClick
        /// <summary>
        /// Action run by exitButton; the change handler wraps it in a Command.
        /// </summary>
        public static readonly BindableProperty OnExitClickProperty =
            BindableProperty.Create(propertyName: "OnExitClick",
                returnType: typeof(Action),
                declaringType: typeof(LoginControl),
                defaultValue: null,
                propertyChanged: _OnExitClickChange);

        public Action OnExitClick
        {
            get { return (Action)GetValue(OnExitClickProperty); }
            set { SetValue(OnExitClickProperty, value); }
        }

        private static void _OnExitClickChange(BindableObject bindable, object oldValue, object newValue)
        {
            var obj = (LoginControl)bindable;
            // Each change replaces the command; a null action leaves the button without one.
            obj.exitButton.Command = newValue == null ? null : new Command((Action)newValue);
        }
        #endregion

        #region GridViewControl
        /// <summary>
        /// Selects the layout: zero or less shows the row1 arrangement, and a positive value shows
        /// column1 sized by that star weight. The handler runs on change, so the constructor and
        /// OnSizeAllocated drive it by assigning new values.
        /// </summary>
        public static readonly BindableProperty _GridViewControl =
            BindableProperty.Create(propertyName: "GridViewControl",
                returnType: typeof(int),
                declaringType: typeof(LoginControl),
                defaultValue: 0,
                propertyChanged: _OnGridViewChanged
                );
        public int GridViewControl
        {
            get { return (int)GetValue(_GridViewControl); }
            set { SetValue(_GridViewControl, value); }
        }

        /// <summary>
        /// Example: 1 gives column1 a width of 1* and collapses row1 to 0; -1 or 0 collapses
        /// column1 and gives row1 a height of 1*. The two tracks are always set together, so only
        /// one of them takes space.
        /// </summary>
        private static void _OnGridViewChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var t = (LoginControl)bindable;
            GridLength width;
            GridLength height;
            if (object.Equals(newValue, null))
            {
                width = new GridLength(0);
                height = new GridLength(0);
            }
            else
            {
                int value = (int)newValue;
                if (value <= 0)
                {
                    width = new GridLength(0);
                    height = new GridLength(1, GridUnitType.Star);
                }
                else
                {
                    height = new GridLength(0);
                    width = new GridLength(value, GridUnitType.Star);
                }
            }

            t.column1.Width = width;
            t.row1.Height = height;
        }
        #endregion

        #region UIColor
        /// <summary>
        /// The same parsed colour is applied to both colour rows, the login and retry buttons'
        /// backgrounds and the spinner.
        /// </summary>
        public static readonly BindableProperty _UIColor =
            BindableProperty.Create(propertyName: "UIColor",
                returnType: typeof(string),
                declaringType: typeof(LoginControl),
                defaultValue: "FFF",
                propertyChanged: _OnUIColorChange);
        public string UIColor
        {
            get { return (string)GetValue(_UIColor); }
            set { SetValue(_UIColor, value); }
        }

        private static void _OnUIColorChange(BindableObject bindable, object oldValue, object newValue)
        {
            var t = (LoginControl)bindable;
            var c = Color.FromHex((string)newValue);
            t.colorRow1.Color = c;
            t.colorRow2.Color = c;
            t.loginButton.BackgroundColor = c;
            t.retryRegisterButton.BackgroundColor = c;
            t.loadingIndicator.Color = c;
        }
        #endregion

        #region LoginImage
        /// <summary>
        /// One ImageSource is shared by horizontalImage and verticalImage, so both layouts show the
        /// same picture.
        /// </summary>
        public static readonly BindableProperty _LoginImage =
            BindableProperty.Create(propertyName: "LoginImage",
                returnType: typeof(string),
                declaringType: typeof(LoginControl),
                defaultValue: null,
                propertyChanged: _OnLoginImageChanged);

        public string LoginImage
        {
            get { return (string)GetValue(_LoginImage); }
            set { SetValue(_LoginImage, value); }
        }

        private static void _OnLoginImageChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var t = (LoginControl)bindable;
            var img = ImageSource.FromFile((string)newValue);
            t.horizontalImage.Source = img;
            t.verticalImage.Source = img;
        }
        #endregion

        #region LoginType
        /// <summary>
        /// Default Custom. _LoadLastLogin installs a LoginManager config only for Ralsaren and
        /// Servicios; for any other value it sets none and goes straight to loading the last login.
        /// </summary>
        public static readonly BindableProperty LoginTypeProperty =
            BindableProperty.Create(propertyName: "LoginType",
                returnType: typeof(LoginTypes),
                declaringType: typeof(LoginControl),
                defaultValue: LoginTypes.Custom);

        public LoginTypes LoginType
        {
            get { return (LoginTypes)GetValue(LoginTypeProperty); }
            set { SetValue(LoginTypeProperty, value); }
        }
        #endregion
        #endregion

        /// <summary>
        /// InitializeComponent must run before any line that touches named elements such as column1
        /// or loginButton. The last step, _MakeRegister, starts device registration as soon as the
        /// page is built, so the register layout is what appears first.
        /// </summary>
        public LoginControl()
        {
            this._RegexReplaceWhite = new Regex("\\s+");
            this.SizeChanged += OnSizeAllocated;
            InitializeComponent();
            // -1 differs from the default 0, so the change handler really runs and applies the row
            // layout before any size event arrives.
            this.GridViewControl = -1; //OnSizeAllocated may be not triggered in some devices, so we initialize it here
            // Clears the old error and swaps the button for the spinner before awaiting
            // _MakeLogin; the button comes back through _OnLoginOK, _OnLoginError or the
            // empty-user branch of _MakeLogin.
            this.loginButton.Command = new Command(async () =>
            {
                this.errorLabel.Text = "";
                this.loginButton.IsVisible = false;
                this.loadingIndicator.IsRunning = true;
                this.loadingIndicator.IsVisible = true;
                await this._MakeLogin();
            });
            // Retry repeats the whole registration step, including resetting the register layout
            // and its label.
            this.retryRegisterButton.Command = new Command(() => this._MakeRegister());
            this._MakeRegister();
        }

        /// <summary>
        /// Si estamos en una tablet, ponemos un layout para dejar un hueco a la izquierda con el logo.
        /// </summary>
        private void OnSizeAllocated(object sender, EventArgs e)
        {
            // Landscape, for example 1024 by 768, gives 1 and the side column; equal sides or
            // portrait give 0 and the row layout.
            if (this.Width > this.Height)
            {
                this.GridViewControl = 1;
            }
            else
            {
                this.GridViewControl = 0;
            }
        }

        /// <summary>
        /// Intentamos registrar y le pasamos dos callback, exito y error
        /// </summary>
        private void _MakeRegister()
        {
            // Hides the login form and the retry button while registration runs;
            // RegistrationManager later calls back either _Registration_OK or _RegistrationError.
            this.registerLayout.IsVisible = true;
            this.mainLayout.IsVisible = false;
            this.retryRegisterButton.IsVisible = false;
            if (this.Lang == "es_ES")
            {
                this.registerLabel.Text = "Registrando dispositivo";
            }
            else
            {
                this.registerLabel.Text = "Registering device";
            }
            RegistrationManager.Instance.Register(_Registration_OK, _RegistrationError);
        }

        /// <summary>
        /// Registro OK, seguimos con el login
        /// </summary>
        private void _Registration_OK()
        {
            // Reveals the login form, then starts _LoadLastLogin without awaiting it, so this
            // callback returns at once while the last login loads.
            this.registerLayout.IsVisible = false;
            this.mainLayout.IsVisible = true;
            this._LoadLastLogin();
        }

        /// <summary>
        /// Configuramos el login según su tipo y ponemos el último nombre de usuario guardado
        /// </summary>
        /// <returns></returns>
        private async Task _LoadLastLogin()
        {
            // The config ties the check delegate to this page's _OnLoginOK and _OnLoginError,
            // which is how LoginManager later reports login results here.
            if (this.LoginType == LoginTypes.Ralsaren)
            {
                if(this.LoginCheckRalsaren != null)
                {
                    var loginConfig = new LoginConfigRalsaren(_LoginCheckRalsaren, _OnLoginOK, _OnLoginError);
                    LoginManager.Instance.SetLoginConfig(loginConfig); 
                }
                else
                {
                    // Reporting LoginImproperlyUsed makes _OnLoginError hide the login form and
                    // show this message in red in the register layout.
                    _OnLoginError(LoginManager.LoginErrorType.LoginImproperlyUsed, $"Funcion de check (xaml -> LoginCheckRalsaren ) esta bien bindeada: {(this.LoginCheckRalsaren != null)}");
                }
            }
            else if (this.LoginType == LoginTypes.Servicios)
            {
                if (this.LoginCheckServicios != null && this.ProductName != null)
                {
                    var loginConfigServicios = new LoginConfigServicios(_LoginCheckServicios, _OnLoginOK, _OnLoginError, this.ProductName);
                    LoginManager.Instance.SetLoginConfig(loginConfigServicios);
                }
                else
                {
                    _OnLoginError(LoginManager.LoginErrorType.LoginImproperlyUsed, $"Funcion de check ( xaml -> LoginCheckServicios ) esta bien bindeada: {this.LoginCheckServicios != null} ProductName esta bien bindeado: {this.ProductName != null}");
                }
            }
            // Runs even after an improper-use error or when no config was set, so the saved user
            // name can still be filled in.
            var lastLogin = await LoginManager.Instance.GetLastLogin();
            if (lastLogin != null)
            {
                this.userEntry.Text = lastLogin.User;
            }
        }

        /// <summary>
        /// Validamos signatura nuestra y la validez de la liberación
        /// </summary>
        private async Task<(bool, string)> _LoginCheckRalsaren(DO_UserAuth loginParsedData)
        {
            // Forwards the parsed data to the bound delegate and returns its result unchanged.
            return await this.LoginCheckRalsaren(loginParsedData);
        }

        /// <summary>
        /// Validamos signatura nuestra y la validez de la liberación
        /// </summary>
        private async Task<(bool, string)> _LoginCheckServicios(DO_UserAuthServicios loginParsedData)
        {
            // Same forwarding as the Ralsaren wrapper, for the Servicios data type.
            return await this.LoginCheckServicios(loginParsedData);
        }

        /// <summary>
        /// Fallo en registro
        /// </summary>
        private void _RegistrationError(RegistrationManager.RegisterError error,
            Services.WebRequests.RequestManager.RequestErrorType requestError = Services.WebRequests.RequestManager.RequestErrorType.UnhandledException,
            string message = "")
        {
            // Both the registration error and the request error code are written to the console
            // before the user message is chosen.
            Console.WriteLine($"ServerFailure {requestError} // {message}");
            // Only InternetIssue and ServerFailure change the texts; any other error keeps the
            // "registering" label, but the retry button is still shown below.
            switch (error)
            {
                case RegistrationManager.RegisterError.InternetIssue:
                    if (this.Lang == "es_ES")
                    {
                        this.registerLabel.Text = "Problemas al conectar al servidor, compruebe su conexión";
                        this.retryRegisterButton.Text = "Reintentar";
                    }
                    else
                    {
                        this.registerLabel.Text = "Server connection failed, check your internet connection";
                        this.retryRegisterButton.Text = "Retry";
                    }
                    break;
                case RegistrationManager.RegisterError.ServerFailure:
                    if (this.Lang == "es_ES")
                    {
                        this.registerLabel.Text = "Servidor en mantenimiento, intentelo más adelante";
                        this.retryRegisterButton.Text = "Reintentar";
                    }
                    else
                    {
                        this.registerLabel.Text = "Server under maintenance, try again later";
                        this.retryRegisterButton.Text = "Retry";
                    }
                    break;
            }
            this.retryRegisterButton.IsVisible = true;
        }

        /// <summary>
        /// Dispara login con los parámetros indicados, la response la manejará LoginManager y lo mandará a cada callback
        /// </summary>
        private async Task _MakeLogin()
        {
            // A user name that is null, empty or only whitespace skips the login call and restores
            // the button with an error instead.
            if (!string.IsNullOrWhiteSpace(this.userEntry.Text))
            {
                // An empty password entry is sent as an empty string rather than null.
                string user = this._RegexReplaceWhite.Replace(this.userEntry.Text, "");
                string pass = this.passEntry.Text ?? "";

                // The first value says whether a saved login can be reused for this user and
                // password; the second is that saved login, used only for the Ok result.
                var (logoutOk, login) = LoginValidityDays != -1 ?
                    await LoginManager.Instance.CheckLogin(user, pass, new TimeSpan(LoginValidityDays, 0, 0, 0)) :
                    await LoginManager.Instance.CheckLogin(user, pass);

                // Only Ok is handled here, through _OnLoginOK directly; every other listed result
                // falls back to a full LoginManager login, whose outcome arrives through
                // _OnLoginOK or _OnLoginError. A result not listed here leaves the button hidden
                // and the spinner running.
                switch (logoutOk)
                {
                    case LoginManager.LoginCheckResult.Ok:
                        this._OnLoginOK(login);
                        break;

                    case LoginManager.LoginCheckResult.UserChanged:
                    case LoginManager.LoginCheckResult.NoLoginSaved:
                    case LoginManager.LoginCheckResult.SavedLoginExpired:
                    case LoginManager.LoginCheckResult.PassChanged:
                        LoginManager.Instance.Login(user, pass);
                        break;
                }
            }
            else
            {
                this.loginButton.IsVisible = true;
                this.loadingIndicator.IsRunning = false;
                this.loadingIndicator.IsVisible = false;

                if (this.Lang == "es_ES")
                {
                    this.errorLabel.Text = "Necesario usuario";
                }
                else
                {
                    this.errorLabel.Text = "User necessary";
                }
            }
        }

        /// <summary>
        /// Login OK
        /// </summary>
        private void _OnLoginOK(SavedLogin login)
        {
            // Restores the button and stops the spinner before handing the SavedLogin to the bound
            // OnLoginOk.
            this.loginButton.IsVisible = true;
            this.loadingIndicator.IsRunning = false;
            this.loadingIndicator.IsVisible = false;
            this.OnLoginOk?.Invoke(login);

        }

        /// <summary>
        /// Validamos signatura nuestra y la validez de la liberación
        /// </summary>
        private async Task<(bool, string)> _CheckLoginValidity(DO_UserAuth userAuthDO)
        {
            // Overwrites CodDirectorioActivo with the whitespace-stripped entry text, so the
            // delegate sees the name typed on this page.
            userAuthDO.CodDirectorioActivo = this._RegexReplaceWhite.Replace(this.userEntry.Text, "");
            return await this.LoginCheckRalsaren(userAuthDO);
        }

        /// <summary>
        /// Error en login
        /// </summary>
        private void _OnLoginError(LoginManager.LoginErrorType error_Type, string error)
        {
            // The button is restored for every error type; the switch then chooses the message,
            // and an unlisted type leaves errorLabel empty.
            this.loginButton.IsVisible = true;
            this.loadingIndicator.IsRunning = false;
            this.loadingIndicator.IsVisible = false;
            switch (error_Type)
            {
                case LoginManager.LoginErrorType.InetIssues:
                    if (this.Lang == "es_ES")
                    {
                        this.errorLabel.Text = "Problemas de conexión, compruebe su conexión a internet";
                    }
                    else
                    {
                        this.errorLabel.Text = "Internet connection issues, check connection";
                    }
                    break;

                case LoginManager.LoginErrorType.UserPass:
                    if (this.Lang == "es_ES")
                    {
                        this.errorLabel.Text = "Usuario o contraseña incorrectos";
                    }
                    else
                    {
                        this.errorLabel.Text = "Wrong user or pass";
                    }
                    break;

                case LoginManager.LoginErrorType.LoginCheckValidityFailure:
                    if (this.Lang == "es_ES")
                    {
                        // The text from LoginManager is appended to the message, so the reason
                        // given by the check delegate is visible to the user.
                        this.errorLabel.Text = "El usuario no tiene permiso para usar esta app " + error;
                    }
                    else
                    {
                        this.errorLabel.Text = "User has no permission to use this app " + error;
                    }
                    break;
                case LoginManager.LoginErrorType.LoginImproperlyUsed:
                    // Improper use is treated as a setup problem: the login form and retry button
                    // stay hidden, and the message is shown in red in Spanish whatever Lang is.
                    this.registerLayout.IsVisible = true;
                    this.mainLayout.IsVisible = false;
                    this.retryRegisterButton.IsVisible = false;
                    this.registerLabel.Text = "Hay algun error en la forma de usar el login: " + error;
                    this.registerLabel.TextColor = Color.Red;
                    break;
            }
        }
    }
}
