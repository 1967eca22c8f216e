/*
 * Registers the device with the server and keeps the returned API token and enabled flag in memory
 * and in reg.gd. Register tries memory first, then the file, and sends a registration request only
 * when neither has a token or a new registration is forced. The outcome reaches the caller through
 * the delegates it passed in. While a request is in flight, Registering is true and is mirrored in
 * RequestManager together with the request ID. GetApiToken polls that flag before returning the
 * token, and both response handlers clear the flags.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using weldeLix.Models;
using weldeLix.Models.Requests;
using weldeLix.Services.FileStorage;
using weldeLix.Services.InternetConnection;
using weldeLix.Services.WebRequests;
using weldeLix.Tools;
using Newtonsoft.Json;
using Plugin.DeviceInfo;
using Xamarin.Forms;

namespace weldeLix.Services.Registration
{
	public class RegistrationManager :IDisposable
    {
        public enum RegisterError
        {
            InternetIssue,
            ServerFailure
        }

        public delegate void Registration_OK();
        public delegate void Registration_ERROR(RegisterError error,RequestManager.RequestErrorType requestError = RequestManager.RequestErrorType.UnhandledException, string message = "");

        static RegistrationManager()
        {
            Instance = new RegistrationManager();
        }
        
        private const string CONFIGFILE = "reg.gd";
        private bool _connected;
        private Registration_OK _actionOk;
        /// <summary>
        /// Overwritten by every Register call, so only the latest caller's delegates hear about a
        /// pending request.
        /// </summary>
        private Registration_ERROR _actionError;
        private string _apiToken;
        private bool _enabled;

        private class RegistrationResponse
        {
            public string ApiToken { get; set; }
            
            /// <summary>
            /// Read through JsonBooleanConverter rather than the default boolean handling.
            /// </summary>
            [JsonConverter(typeof(JsonBooleanConverter))]
            public bool Enabled { get; set; }
        }

        public bool Registering
        {
            get;
            private set;
        }
        
        private class RegistrationPackage
        {
            public string Device_Id { get; set; } = CrossDeviceInfo.Current.Id;
            public string Device_Tokenpush { get; set; } = "XXXX";

            public string Device_Language { get; set; }

            /// <summary>
            /// Keeps only the text after the last dot of the platform name; a name without dots is
            /// sent whole.
            /// </summary>
            public string Device_Os { get; set; } = Device.RuntimePlatform.Split('.').Last();

            public string Device_Version { get; set; } = CrossDeviceInfo.Current.Version;

            public string Device_Brand { get; set; } = CrossDeviceInfo.Current.Manufacturer;

            public string Device_Model { get; set; } = CrossDeviceInfo.Current.Model;

            public string Device_Latitude { get; set; } = "0";
            public string Device_Longitude { get; set; } = "0";
        }

        private RegistrationManager()
        {
            InternetConnectionManager.Instance.OnConnectionChangedEvent += _OnConnectionChangedEvent;
            _connected = InternetConnectionManager.Instance.Connected;
            
            Registering = false;
        }

        public static RegistrationManager Instance { get; }

        public async Task<string> Register(Registration_OK registration_OK, Registration_ERROR registration_ERROR,bool force_register=false)
        {
            // A new ID on every call; it tags the request and is returned, or null is returned
            // when a stored token made the request unnecessary.
            var uid = Guid.NewGuid().ToString();
            _actionOk = registration_OK;
            _actionError = registration_ERROR;
            
            // With force_register false, a token already in memory or loaded from the file goes
            // straight to the OK delegate without any request.
            if (force_register==false &&  (_apiToken != null || await _LoadRegistrationConfig()))
            {
                registration_OK?.Invoke();
                return null;
            }

            if (_connected)
            {
                await _Request_Register(uid);
            }
            else
            {
                // When offline, no request is made, but the generated ID is still returned.
                _actionError?.Invoke(RegisterError.InternetIssue, RequestManager.RequestErrorType.UnhandledException);
            }
            return uid;
        }

        public async Task<string> GetApiToken()
        {
            // Waits in 500 ms steps until one of the response handlers clears Registering.
            if (Registering)
            {
                await Task.Run(async () =>
                {
                    while (Registering)
                    {
                        await Task.Delay(500);
                    }
                });
            }

            // A failed first registration, or Register never having run, leaves the token null and
            // this throws. Only Register reads the file, so a saved token is seen here only after
            // Register has run.
            if (_apiToken == null)
            {
                throw new ApplicationException("APITOKEN REQUESTED WITHOUT REGISTRATION EXECUTED");
            }

            return _apiToken;
        }
        
        private void _OnConnectionChangedEvent(bool connected, string connectionType)
        {
            _connected = connected;
        }

        private async Task<bool> _LoadRegistrationConfig()
        {
            try
            {
                var reg = await FileManager.Instance.ReadAsType<RegistrationResponse>(CONFIGFILE);
                _apiToken = reg.ApiToken;
                _enabled = reg.Enabled;
                return true;
            }
            catch
            {
                // Any read failure returns false, which sends Register on to a network
                // registration.
                return false;
            }
        }

        private async Task _SaveRegistrationConfig(RegistrationResponse reg)
        {
            await FileManager.Instance.WriteToFile(reg, CONFIGFILE);
        }

        private async Task _Request_Register(string uid)
        {
            var json = JsonConvert.SerializeObject(new RegistrationPackage {Device_Language = "es_ES"},
                new JsonSerializerSettings
                {
                    ContractResolver = new LowercaseContractResolver()
                });

            var registerRequest = new BasicWebRequest(RequestManager.Instance.GetRegistrationUrl(),
                json, typeof(RegistrationResponse),
                async (r,response_objects, ended) =>
                {
                    await _Registration_OK(r, response_objects, ended);
                },
                _Registration_Error);

            registerRequest.ID = uid;
            
            // The flags are raised before the request is queued, so a handler that runs during
            // CreateRequest clears them after they are set rather than before.
            RequestManager.Instance.Registering = true;
            RequestManager.Instance.RegisterRequestUID = uid;
            Registering = true;
            await RequestManager.Instance.CreateRequest(registerRequest);
        }

        private async Task _Registration_OK(WebRequest requestExecuted,object requestResult, bool hasRequestEnded)
        {
            var registrationResponse = (RegistrationResponse) requestResult;

            _apiToken = registrationResponse.ApiToken;
            _enabled = registrationResponse.Enabled;

            // The token is already in memory; the file is written before the flags drop, so
            // GetApiToken waiters resume only once the token is saved.
            await _SaveRegistrationConfig(registrationResponse);
            
            RequestManager.Instance.Registering = false;
            RequestManager.Instance.RegisterRequestUID = null;
            Registering = false;
            _actionOk?.Invoke();
        }

        private void _Registration_Error(RequestManager.RequestErrorType requestError,
            WebRequest request, string result = "", string error = "")
        {
            // Clearing the flags releases GetApiToken waiters, which then throw if no earlier
            // token exists.
            RequestManager.Instance.Registering = false;
            RequestManager.Instance.RegisterRequestUID = null;
            Registering = false;
            _actionError?.Invoke(RegisterError.ServerFailure, requestError, error);
        }

        public void Dispose()
        {
            InternetConnectionManager.Instance.OnConnectionChangedEvent -= _OnConnectionChangedEvent;        
        }
    }
}
