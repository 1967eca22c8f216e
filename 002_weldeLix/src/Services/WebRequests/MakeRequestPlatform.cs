/*
 * Base class for the platform-specific request sender, with the shared handling of server error
 * bodies, response signatures and rejected API tokens. Subclasses send, parse and remove requests,
 * and publish status changes and deletions through the two subjects, which RequestManager
 * subscribes to. When a response carries one of three token error codes, CheckApiTokenInvalid
 * either re-sends the request at once with the stored token or queues it and starts a forced
 * registration. OnRegisterEnded then drains that queue, stamping each request with the new token.
 * The queue and the cancellation source are shared by these two methods.
 */
using System;
using System.Threading.Tasks;
using weldeLix.Models;

namespace weldeLix.Services.WebRequests {
    public abstract class MakeRequestPlatform : IMakeRequest
    {

        protected readonly System.Reactive.Subjects.Subject<WebRequest> _webRequestStatusChanged = new System.Reactive.Subjects.Subject<WebRequest>();
        protected readonly System.Reactive.Subjects.Subject<WebRequest> _webRequestDeleted = new System.Reactive.Subjects.Subject<WebRequest>();
        /// <summary>
        /// Holds requests rejected for a stale token until a forced registration finishes;
        /// OnRegisterEnded empties it.
        /// </summary>
        protected System.Collections.Concurrent.ConcurrentQueue<WebRequest> _webRequestBadApiToken = new System.Collections.Concurrent.ConcurrentQueue<WebRequest>();
        public System.IObservable<WebRequest> WebRequestStatusChanged => _webRequestStatusChanged;
        public System.IObservable<WebRequest> WebRequestDeleted => _webRequestDeleted;
        public string ApiKey { get; set; }
        /// <summary>
        /// Belongs to the drain started by the latest forced registration; replacing it cancels the
        /// earlier drain so only one loop empties the queue.
        /// </summary>
        private System.Threading.CancellationTokenSource _cancellationToken = null;

        public abstract Task MakeRequest(WebRequest request);
        public abstract Task<object> ParseResponse(string result, Type type, bool ignoreMissingFields);
        public abstract Task<(bool itWasRemoved, System.Collections.Generic.List<WebRequest> ChainRemoved)> TryRemoveRequest(string uid);

        public abstract Task UnlockRequests(WebRequest request, object response, bool ended);
        public abstract WebRequest GetRequest(string uid);
        public abstract System.Collections.Generic.List<WebRequest> GetRequests();


        /// <summary>
        /// MissingMemberHandling.Error makes any JSON member that ServerErrorPackage lacks throw,
        /// so ordinary response bodies return false here. A body of "null" also returns false,
        /// because reading r.Error throws inside the try.
        /// </summary>
        public virtual bool TryParseServerError(string result, out ServerErrorPackageEmbeded serverError)
        {
            try
            {

                var jsonSerializerSettings =
                new Newtonsoft.Json.JsonSerializerSettings { MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Error };

                ServerErrorPackage r = Newtonsoft.Json.JsonConvert.DeserializeObject<ServerErrorPackage>(result, jsonSerializerSettings);
                serverError = r.Error;
                return true;
            }
            catch
            {
                serverError = null;
                return false;
            }
        }

        public virtual bool CheckSignature(string response, string signature)
        {   // Check that (response sha256 response key) matches given signature
            var check_signature = Tools.Security.Sha256(response + RequestManager.Instance.GetApiKey());
            return check_signature.Equals(signature);
        }


        /// <summary>
        /// Returns true only when the error code is one of the three token codes. If no
        /// registration is running and the request used the token still stored, that token is
        /// stale, so the request is queued and a forced registration starts. Otherwise the token
        /// has already changed, so the request is re-sent now with the current token.
        /// </summary>
        public async Task<bool> CheckApiTokenInvalid(ServerErrorPackageEmbeded serverError, WebRequest request)
        {
            var regManager = Services.Registration.RegistrationManager.Instance;
            if (serverError.Code.Equals("483") ||
                 serverError.Code.Equals("490") ||
                 serverError.Code.Equals("493")
                )
            {
                if (!regManager.Registering && await regManager.GetApiToken() == request.ApiToken)
                {
                    // A newer registration takes over the drain: cancelling the old token makes
                    // its OnRegisterEnded loop stop, so the new callback handles everything still
                    // queued.
                    if (_cancellationToken != null)
                    {
                        _cancellationToken.Cancel();
                        _cancellationToken = null;
                    }
                    _webRequestBadApiToken.Enqueue(request);
                    _cancellationToken = new System.Threading.CancellationTokenSource();
                    var token = _cancellationToken.Token;
                    // Both the success and the error callback drain the queue, so queued requests
                    // are re-sent even when registration fails.
                    await regManager.Register(async () =>
                    {
                        await OnRegisterEnded(token);
                    }, async (error, requestError, message) =>
                    {
                        await OnRegisterEnded(token);
                    }, force_register: true);
                }
                else
                {
                    string old_api = request.ApiToken;
                    string new_token = await regManager.GetApiToken();
                    request.ApiToken = new_token;
                    // TryUpdate replaces the header only while it still holds the old token, and a
                    // null header dictionary is skipped.
                    request.RequestHeaders?.TryUpdate("API-TOKEN", request.ApiToken, old_api);
                    MakeRequest(request);
                }
                return true;
            }
            return false;
        }

        public async Task OnRegisterEnded(System.Threading.CancellationToken token)
        {
            // Count is checked again on every pass and TryDequeue can still fail, so the loop
            // tolerates other threads dequeuing at the same time.
            while (_webRequestBadApiToken.Count > 0 && !token.IsCancellationRequested)
            {
                if (_webRequestBadApiToken.TryDequeue(out WebRequest request))
                {
                    string old_api = request.ApiToken;
                    string new_token = await Services.Registration.RegistrationManager.Instance.GetApiToken();
                    request.ApiToken = new_token;
                    request.RequestHeaders?.TryUpdate("API-TOKEN", request.ApiToken, old_api);
                    MakeRequest(request);
                }
            }
        }

    }
}
