/*
 * Base for a login flavour that turns user and password into a request body, parses the server's
 * JSON reply into K, checks it through a caller-supplied delegate and saves a U record to
 * LoginFile. LoginManager drives each login in order. GetLoginJson must run first because it
 * stores user and pass for GetDataToSave. CheckServerLoginResponse then fills
 * parsedServerResponse, and LoginExecutionOK or LoginExecutionError reports through the
 * constructor delegates. CheckLogin and GetLastLogin work offline from the saved file, and
 * UserLogged is shared by the success, offline-check and last-login paths.
 */
using System;
using System.Threading.Tasks;
using weldeLix.Services.FileStorage;
using Newtonsoft.Json;

namespace weldeLix.Services.Login
{
    public abstract class LoginConfig<K,U> : ILoginConfig where U:SavedLogin
    {        
        /// <summary>
        /// Called with the parsed reply; the returned bool decides success, and the string becomes
        /// the error text passed on failure.
        /// </summary>
        public delegate Task<ValueTuple<bool,string>> LoginCheckValidity(K loginParsedData);
        public delegate void LoginOK(SavedLogin loginData);
        public delegate void LoginError(LoginManager.LoginErrorType inetIssues,string error=null);
        
        protected string user;
        protected string pass;
        
        /// <summary>
        /// Set by CheckServerLoginResponse and read by CheckUserValidity and LoginExecutionOK, so
        /// it carries the last parsed reply between those calls.
        /// </summary>
        protected K parsedServerResponse;
        
        private readonly LoginOK _loginOK;
        private readonly LoginError _loginError;
        private readonly LoginCheckValidity _checkUserValidity;

        protected LoginConfig(LoginCheckValidity loginCheckValidity, LoginOK loginOK, LoginError loginError)
        {
            _checkUserValidity = loginCheckValidity;
            _loginOK = loginOK;
            _loginError = loginError;
        }

        public virtual string LoginFile { get; } = "user.gd";

        public SavedLogin UserLogged { get; set; }

        public async Task<ValueTuple<bool,string>> CheckServerLoginResponse(string result)
        {
            try
            {
                // Any exception here or in the validity check below, including one thrown by the
                // delegate, lands in the catch and is reported as a parse failure.
                parsedServerResponse = (K) JsonConvert.DeserializeObject(result, typeof(K));
                return await CheckUserValidity();
            }
            catch
            {
                return (false,"Unable to parse response");
            }
        }

        public virtual async Task<ValueTuple<bool,string>> CheckUserValidity()
        {
            if (_checkUserValidity != null)
            {
                return await _checkUserValidity(parsedServerResponse);
            }

            return (false, "No LoginCheckValidity function set");
        }

        public string GetLoginJson(string loginUser, string password)
        {
            user = loginUser;
            pass = password;

            return GetJsonToSend(user, pass);
        }

        public void LoginExecutionError(LoginManager.LoginErrorType loginErrorType,string error=null)
        {
            _loginError(loginErrorType,error);
        }

        public async Task LoginExecutionOK()
        {
            // Only a reply that differs from K's default is saved; the success delegate still runs
            // either way, with whatever UserLogged already holds.
            if (!parsedServerResponse.Equals(default(K)))
            {
                UserLogged = GetDataToSave(parsedServerResponse);

                await FileManager.Instance.WriteToFile(UserLogged, LoginFile);
            }

            _loginOK(UserLogged);
        }

        public virtual async Task<ValueTuple<LoginManager.LoginCheckResult,SavedLogin>> CheckLogin(string user, string password, TimeSpan? savedLoginTimeValidity = null)
        {
            try
            {
                // A missing or unreadable file, or any other exception in this block, ends in
                // NoLoginSaved.
                var savedLogin = await FileManager.Instance.ReadAsType<U>(LoginFile);

                if (savedLogin.User == user && savedLogin.Pass == password)
                {
                    if (savedLoginTimeValidity != null)
                    {
                        var diff = DateTime.Now.Subtract(savedLogin.Date);

                        // CompareTo returns 1 when the saved login is older than the allowed
                        // window: saved 3 hours ago with a 2-hour window gives SavedLoginExpired,
                        // while 1 hour ago gives Ok.
                        if (diff.CompareTo(savedLoginTimeValidity) == 1)
                        {
                            return (LoginManager.LoginCheckResult.SavedLoginExpired,null);
                        }
                        else
                            UserLogged = savedLogin;
                            return (LoginManager.LoginCheckResult.Ok,savedLogin);
                    }
                    else
                        UserLogged = savedLogin;
                        return (LoginManager.LoginCheckResult.Ok,savedLogin);
                }
                else
                {
                    // Same user with a different password gives PassChanged; any other mismatch
                    // gives UserChanged.
                    var result = savedLogin.User.Equals(user)
                        ? LoginManager.LoginCheckResult.PassChanged
                        : LoginManager.LoginCheckResult.UserChanged;
                    return (result,null);
                }
            }
            catch
            {
                return (LoginManager.LoginCheckResult.NoLoginSaved,null);
            }            
        }

        public async Task<SavedLogin> GetLastLogin()
        {
            if (UserLogged == null)
            {
                try
                {
                    // Loaded once and cached; a failed read leaves UserLogged null, and null is
                    // returned.
                    UserLogged =
                        await FileManager.Instance.ReadAsType<U>(LoginFile);
                }
                catch
                {
                    // ignored
                }                
            }

            return UserLogged;
        }

        public void DeleteSavedLogin()
        {
            FileManager.Instance.DeleteFile(LoginFile);
        }
        
        public abstract U GetDataToSave(K loginData);
        public abstract string GetJsonToSend(string user, string pass);
    }
}
