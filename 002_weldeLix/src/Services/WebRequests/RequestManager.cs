/*
 * Process-wide entry point for web requests, created once by the static constructor. It wraps the
 * platform sender obtained from DependencyService and forwards that sender's deletion and status
 * observables as plain C# events. ConfigureServer must run before the first CreateRequest.
 * CreateRequest then fills in the request ID, the blocking on the registration request and the
 * standard headers, signs the body and hands the request to the platform sender. Lookup and
 * removal go straight to the platform sender.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using SQLite;
using Xamarin.Forms;

namespace weldeLix.Services.WebRequests
{
    public sealed class RequestManager : IDisposable
    {
        /// <summary>
        /// While true, every new request other than the one whose ID equals RegisterRequestUID is
        /// blocked on that registration request.
        /// </summary>
        public bool Registering { get; set; } = false;
        public delegate void OnDone(Models.WebRequest requestExecuted, object requestResult, bool hasRequestEnded);
        public delegate void OnError(RequestErrorType requestErrorType, Models.WebRequest requestExecuted, string requestResult = "", string errorGiven = "");
        public delegate void RequestFunc(Models.WebRequest request);
        public event RequestFunc OnDeleteRequest;
        public event RequestFunc OnRequestStatusChanged;
        public enum RequestErrorType { WithoutSignature, BadSignature, Timeout, Unreachable, ServerHandledError, InternalServerError, ParseError, UnhandledException }
        [StoreAsText] public enum RequestStatus { Waiting, Sent, Blocked }

        private MakeRequestPlatform _requestManagerPlatformService;
        private readonly IDisposable _webRequestDeletedSubscription;
        private readonly IDisposable _webRequestStatusChangedSubscription;
        private Dictionary<string, string> _extraHeaders;
        private ServerConfig _serverConfig;

        static RequestManager() => Instance = new RequestManager();
        private RequestManager()
        {
            // The cast throws if the registered IMakeRequest does not derive from
            // MakeRequestPlatform, and then the singleton cannot be built.
            _requestManagerPlatformService = (MakeRequestPlatform)DependencyService.Get<IMakeRequest>();
            _webRequestDeletedSubscription = _requestManagerPlatformService.WebRequestDeleted.Subscribe(_OnWebRequestDeleted);
            _webRequestStatusChangedSubscription = _requestManagerPlatformService.WebRequestStatusChanged.Subscribe(_OnWebRequestStatusChanged);
        }
        public static RequestManager Instance { get; }
        public string RegisterRequestUID { get; set; }

        /// <summary>
        /// Rejects an ApiKey that is null, empty or whitespace before storing anything, so a failed
        /// call leaves the earlier configuration in place.
        /// </summary>
        public void ConfigureServer(ServerConfig serverConfig)
        {
            if (string.IsNullOrWhiteSpace(serverConfig.ApiKey))
            {
                throw new Exception("ConfigureServer Exception, APIKEY must be non null");
            }
            _serverConfig = serverConfig;
            _requestManagerPlatformService.ApiKey = _serverConfig.ApiKey;
            _extraHeaders = _serverConfig.GetExtraRequestHeaders();
        }

        public TServerConfig GetServerConfig<TServerConfig>() where TServerConfig : ServerConfig
        {
            // An explicit cast, so asking for a ServerConfig subtype other than the one configured
            // throws InvalidCastException.
            if (_serverConfig != null) return (TServerConfig)_serverConfig;
            return default(TServerConfig);
        }

        public string GetLoginUrl() { return _serverConfig?.GetLoginUrl(); }
        public string GetRegistrationUrl() { return _serverConfig?.GetRegistrationUrl(); }
        /// <summary>
        /// Joins server URL, Module and ModuleVersion with no separator added.
        /// </summary>
        public string GetModuleUrl() { return _serverConfig?.GetCurrentServerUrl() + _serverConfig.Module + _serverConfig.ModuleVersion; }
        public string GetApiKey() { return _serverConfig?.ApiKey; }
        public string GetEnvironment() { return _serverConfig?.GetEnvironment(); }

        /// <summary>
        /// Returns the request ID, which is generated as a new GUID when the request has none.
        /// Headers are added with TryAdd, so a header the caller already set keeps its value.
        /// </summary>
        public async Task<string> CreateRequest(Models.WebRequest request)
        {
            if (_serverConfig == null)
            {
                System.Console.Error.WriteLine("ConfigureServer must be called before first CreateRequest");
                throw new Exception("ConfigureServer must be called before first CreateRequest");
            }
            if (string.IsNullOrWhiteSpace(request.ID))
            {
                var guid = System.Guid.NewGuid().ToString();
                request.Assign_UID(guid);
            }
            // Adds RegisterRequestUID to any existing blocking list rather than replacing it.
            if (Registering && request.ID != RegisterRequestUID)
            {
                List<string> blocking = request.BlockingRequests ?? new List<string>();
                blocking.Add(RegisterRequestUID);
                request.BlockingRequests = blocking;
            }
            if (request.RequestHeaders == null) request.RequestHeaders = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
            // The registration request is sent without API-TOKEN, and a null token is likewise not
            // added.
            if (request.ID != RegisterRequestUID)
            {
                request.ApiToken = await Registration.RegistrationManager.Instance.GetApiToken();
                if (request.ApiToken != null) request.RequestHeaders.TryAdd("API-TOKEN", request.ApiToken);
            }
            request.RequestHeaders.TryAdd("APP-BUNDLE", _serverConfig.ApiBundle);
            request.RequestHeaders.TryAdd("APP-TIMESTAMP", System.DateTime.UtcNow.ToString());
            request.RequestHeaders.TryAdd("APP-LANGUAGE", "es_ES");
            request.RequestHeaders.TryAdd("API-VERSION", _serverConfig.GetCurrentServerApi());

            if (_extraHeaders.Count > 0)
            {
                foreach (var header in _extraHeaders)
                {
                    request.RequestHeaders.TryAdd(header.Key, header.Value);
                }
            }
            // The signature is the SHA-256 hex of the JSON body followed by the API key, the same
            // scheme CheckSignature uses on responses.
            request.RequestHeaders.TryAdd("signature", Tools.Security.Sha256(request.JSON + _serverConfig.ApiKey));

            _requestManagerPlatformService.MakeRequest(request);
            return request.ID;
        }

        public async Task<(bool itWasRemoved, List<Models.WebRequest> ChainRemoved)> TryDeleteRequest(string uid)
        {
            return await _requestManagerPlatformService.TryRemoveRequest(uid);
        }

        public Models.WebRequest GetRequest(string uid)
        {
            return _requestManagerPlatformService.GetRequest(uid);
        }
        public List<Models.WebRequest> GetRequests()
        {
            return _requestManagerPlatformService.GetRequests();
        }

        /// <summary>
        /// Broadcasts "AppEvent" through MessagingCenter with this manager as sender and "OnSleep"
        /// as argument.
        /// </summary>
        public void OnSleep() => Xamarin.Forms.MessagingCenter.Send(this, "AppEvent", "OnSleep");

        public void OnResume() => Xamarin.Forms.MessagingCenter.Send(this, "AppEvent", "OnResume");

        private void _OnWebRequestDeleted(Models.WebRequest request)
        {
            OnDeleteRequest?.Invoke(request);
        }

        private void _OnWebRequestStatusChanged(Models.WebRequest request)
        {
            OnRequestStatusChanged?.Invoke(request);
        }

        /// <summary>
        /// After disposal the platform observables are no longer relayed to OnDeleteRequest and
        /// OnRequestStatusChanged.
        /// </summary>
        public void Dispose()
        {
            _webRequestDeletedSubscription?.Dispose();
            _webRequestStatusChangedSubscription?.Dispose();
        }
    }
}
