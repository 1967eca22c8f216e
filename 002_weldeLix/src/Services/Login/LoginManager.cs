/*
 * Process-wide singleton that runs an online login through the ILoginConfig given to
 * SetLoginConfig, which must be set before any other member is used. Login stores the credentials,
 * checks the cached connection state, builds the body with GetLoginJson and posts it to the login
 * URL. The reply string goes through CheckServerLoginResponse and ends in LoginExecutionOK or
 * LoginExecutionError. CheckLogin, GetLastLogin and DeleteSavedLogin pass straight through to the
 * config.
 */
using System;
using System.Threading.Tasks;
using weldeLix.Models;
using weldeLix.Models.Requests;
using weldeLix.Services.AppVersion;
using weldeLix.Services.InternetConnection;
using weldeLix.Services.WebRequests;

namespace weldeLix.Services.Login
{
    public class LoginManager : IDisposable
    {
        public enum LoginErrorType
        {
            InetIssues,
            UserPass,
            LoginCheckValidityFailure,
            LoginImproperlyUsed
        }

        public enum LoginCheckResult
        {
            Ok,
            NoLoginSaved,
            UserChanged,
            PassChanged,
            SavedLoginExpired
        }

        static LoginManager()
        {
            Instance = new LoginManager();
        }

        private string _user;
        private string _password;
        /// <summary>
        /// Kept current by the connection-change handler subscribed in the constructor; Login reads
        /// it instead of querying the connection manager.
        /// </summary>
        private bool _connected;

        private ILoginConfig _loginConfig;

        private LoginManager()
        {
            InternetConnectionManager.Instance.OnConnectionChangedEvent += _OnConnectionChangedEvent;
            _connected = InternetConnectionManager.Instance.Connected;
        }

        public static LoginManager Instance { get; }

        public SavedLogin UserLogged => _loginConfig?.UserLogged;

        public bool SetLoginConfig(ILoginConfig config)
        {
            _loginConfig = config;

            return true;
        }

        /// <summary>
        /// async void, so callers can't await it; results arrive only through the config's LoginOK
        /// and LoginError delegates.
        /// </summary>
        public async void Login(string user, string password)
        {
            _user = user;
            _password = password;

            if (_connected)
            {
                try
                {
                    await _RequestLogin();
                }
                catch (Exception e)
                {
                    // Exceptions while building or queuing the request are reported as
                    // LoginImproperlyUsed with the exception message.
                    _loginConfig.LoginExecutionError(LoginErrorType.LoginImproperlyUsed, e.Message);
                }
            }
            else
            {
                _loginConfig.LoginExecutionError(LoginErrorType.InetIssues);
            }
        }

        public async Task<ValueTuple<LoginCheckResult, SavedLogin>> CheckLogin(string user, string password,
            TimeSpan? savedLoginTimeValidity = null)
        {
            return await _loginConfig.CheckLogin(user, password, savedLoginTimeValidity);
        }

        public async Task<SavedLogin> GetLastLogin()
        {
            return await _loginConfig.GetLastLogin();
        }

        public void DeleteSavedLogin()
        {
            _loginConfig.DeleteSavedLogin();
        }

        private void _OnConnectionChangedEvent(bool connected, string connectionType)
        {
            _connected = connected;
        }

        private async Task _RequestLogin()
        {
            var json = _loginConfig.GetLoginJson(_user, _password);

            // The response type is string so the raw body reaches CheckServerLoginResponse, which
            // does its own deserialization into K.
            var loginRequest = new BasicWebRequest(RequestManager.Instance.GetLoginUrl(),
                json, typeof(string),
                async (request,response_objects, ended) => { await _OnLoginOK(request,response_objects, ended); },
                _OnLoginError) {IgnoreFields = true};

            await RequestManager.Instance.CreateRequest(loginRequest);
        }

        private async Task _OnLoginOK(WebRequest request, object result, bool ended)
        {
            var serverResponse = result as string;
            var check = await _loginConfig.CheckServerLoginResponse(serverResponse);

            // Item1 is false when the reply didn't parse or the validity delegate rejected it;
            // Item2 carries the reason.
            if (check.Item1)
            {
                await _loginConfig.LoginExecutionOK();
            }
            else
            {
                _loginConfig.LoginExecutionError(LoginErrorType.LoginCheckValidityFailure, check.Item2);
            }
        }

        private void _OnLoginError(RequestManager.RequestErrorType requestError, WebRequest request, string result = "",
            string error = "")
        {
            // Only an unreachable server counts as a connection problem; every other request
            // failure is reported as a wrong user or password.
            if (requestError == RequestManager.RequestErrorType.Unreachable)
            {
                _loginConfig.LoginExecutionError(LoginErrorType.InetIssues,result);
            }
            else
            {
                _loginConfig.LoginExecutionError(LoginErrorType.UserPass,result);
            }
        }

        public void Dispose()
        {
            // Removes the handler added in the constructor.
            InternetConnectionManager.Instance.OnConnectionChangedEvent -= _OnConnectionChangedEvent;
        }
    }
}
