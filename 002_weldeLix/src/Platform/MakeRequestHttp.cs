/*
 * Keeps each pending request in a dictionary by ID and sends it as a signed JSON POST once none of
 * the requests it lists as blockers are still pending. A request leaves the dictionary when its
 * last page is answered, when it fails, or when TryRemoveRequest takes it out together with
 * everything waiting on it. After each answered page, UnlockRequests sends any waiting request
 * that no longer has a pending blocker. The lock keeps MakeRequest's blocked check from
 * interleaving with UnlockRequests. Status changes and removals are published on inherited
 * subjects, and callbacks are posted to the main thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using weldeLix.Models;
using weldeLix.Services.WebRequests;
using weldeLix.Tools;
using Xamarin.Forms;

[assembly: Dependency(typeof(weldeLix.Platform.MakeRequestHttp))]

namespace weldeLix.Platform
{
    /// <summary>
    /// Sends requests over HTTP: a request waits while a request it names in BlockingRequests is
    /// pending, answers must be signed, and the callbacks run on the main thread.
    /// </summary>
    public class MakeRequestHttp : MakeRequestPlatform
    {
        /// <summary>
        /// A single client shared across instances; a request that runs past 30 seconds ends as
        /// Timeout.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly ConcurrentDictionary<string, WebRequest> _requests = new ConcurrentDictionary<string, WebRequest>();
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        public override async Task MakeRequest(WebRequest request)
        {
            // A request registered under an existing ID replaces the stored one, and IsPending
            // then drops answers to the old one.
            _requests[request.ID] = request;
            // Requests queued together (DataSyncManager queues the waiting ones first) are all
            // pending before any of them is looked at, so a request queued before the one it
            // waits for still waits.
            await Task.Delay(20);
            await _lock.WaitAsync();
            bool blocked;
            try
            {
                blocked = IsBlocked(request);
                SetStatus(request, blocked ? RequestManager.RequestStatus.Blocked : RequestManager.RequestStatus.Sent);
            }
            finally
            {
                _lock.Release();
            }
            if (!blocked)
            {
                await Send(request);
            }
        }

        public override async Task UnlockRequests(WebRequest request, object response, bool ended)
        {
            var unlocked = new List<WebRequest>();
            await _lock.WaitAsync();
            try
            {
                // C lists A and B as blockers. When A ends it leaves the dictionary, but B is
                // still pending, so C stays Blocked until B ends. A request still in its initial
                // delay is not Blocked, so it makes its own check afterwards.
                foreach (var waiting in _requests.Values.Where(r => r.BlockingRequests?.Contains(request.ID) == true).ToList())
                {
                    await waiting.Unlock(request, response, ended);
                    if (waiting.Status == RequestManager.RequestStatus.Blocked && !IsBlocked(waiting))
                    {
                        SetStatus(waiting, RequestManager.RequestStatus.Sent);
                        unlocked.Add(waiting);
                    }
                }
            }
            finally
            {
                _lock.Release();
            }
            foreach (var waiting in unlocked)
            {
                // Sends start without being awaited, so the calling page loop goes on at once;
                // Send reports their failures itself.
                _ = Send(waiting);
            }
        }

        public override Task<object> ParseResponse(string result, Type type, bool ignoreMissingFields)
        {
            if (type == typeof(string))
            {
                return Task.FromResult<object>(result);
            }
            // With ignoreMissingFields false, a JSON property the target type lacks makes
            // deserialization throw, which SendPages reports as ParseError.
            var settings = new JsonSerializerSettings
            {
                MissingMemberHandling = ignoreMissingFields ? MissingMemberHandling.Ignore : MissingMemberHandling.Error
            };
            return Task.FromResult(JsonConvert.DeserializeObject(result, type, settings));
        }

        public override Task<(bool itWasRemoved, List<WebRequest> ChainRemoved)> TryRemoveRequest(string uid)
        {
            var removed = new List<WebRequest>();
            // Removes breadth-first. If B waits for A and C waits for B, removing A also removes B
            // and then C, and each removal is published. An ID that is not pending removes nothing
            // and reports false.
            var pending = new Queue<string>(new[] { uid });
            while (pending.Count > 0)
            {
                var id = pending.Dequeue();
                if (_requests.TryRemove(id, out WebRequest request))
                {
                    removed.Add(request);
                    _webRequestDeleted.OnNext(request);
                    foreach (var waiting in _requests.Values.Where(r => r.BlockingRequests?.Contains(id) == true))
                    {
                        pending.Enqueue(waiting.ID);
                    }
                }
            }
            return Task.FromResult((removed.Count > 0, removed));
        }

        public override WebRequest GetRequest(string uid)
        {
            return _requests.TryGetValue(uid, out WebRequest request) ? request : null;
        }

        public override List<WebRequest> GetRequests()
        {
            return _requests.Values.ToList();
        }

        private bool IsBlocked(WebRequest request)
        {
            // A request never blocks itself. An ID that is no longer pending, or was never queued,
            // does not block.
            return request.BlockingRequests?.Any(id => id != request.ID && _requests.ContainsKey(id)) == true;
        }

        private void SetStatus(WebRequest request, RequestManager.RequestStatus status)
        {
            request.Status = status;
            _webRequestStatusChanged.OnNext(request);
        }

        private bool IsPending(WebRequest request)
        {
            return _requests.TryGetValue(request.ID, out WebRequest current) && current == request;
        }

        /// <summary>
        /// Sends the request's pages; a failure the steps below do not name ends it as
        /// UnhandledException, so no request stays pending.
        /// </summary>
        private async Task Send(WebRequest request)
        {
            try
            {
                await SendPages(request);
            }
            catch (Exception e)
            {
                Fail(RequestManager.RequestErrorType.UnhandledException, request, string.Empty, e.Message);
            }
        }

        /// <summary>
        /// POSTs the request and hands its answer on; while the answer says there is more data,
        /// the next page goes the same way.
        /// </summary>
        private async Task SendPages(WebRequest request)
        {
            while (true)
            {
                // A next page changes the body, so it is signed again.
                request.RequestHeaders["signature"] = Security.Sha256(request.JSON + ApiKey);
                // A null JSON is sent as an empty body. RequestHeaders must be set, since the
                // signature is written into it.
                var message = new HttpRequestMessage(HttpMethod.Post, request.URL)
                {
                    Content = new StringContent(request.JSON ?? string.Empty, Encoding.UTF8, "application/json")
                };
                foreach (var header in request.RequestHeaders)
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                string body;
                HttpResponseMessage response;
                try
                {
                    // A timeout surfaces as TaskCanceledException and a connection failure as
                    // HttpRequestException; each maps to its own error type.
                    response = await Client.SendAsync(message);
                    body = await response.Content.ReadAsStringAsync();
                }
                catch (TaskCanceledException e)
                {
                    Fail(RequestManager.RequestErrorType.Timeout, request, string.Empty, e.Message);
                    return;
                }
                catch (HttpRequestException e)
                {
                    Fail(RequestManager.RequestErrorType.Unreachable, request, string.Empty, e.Message);
                    return;
                }
                // A request removed or replaced while in flight is dropped with no callback and no
                // unlocking.
                if (!IsPending(request))
                {
                    return;
                }
                // Only 5xx counts as a server error; other statuses go on to the signature check.
                if ((int)response.StatusCode >= 500)
                {
                    Fail(RequestManager.RequestErrorType.InternalServerError, request, body, response.ReasonPhrase);
                    return;
                }
                if (!response.Headers.TryGetValues("signature", out IEnumerable<string> signature))
                {
                    Fail(RequestManager.RequestErrorType.WithoutSignature, request, body);
                    return;
                }
                // Only the first value of the signature header is checked.
                if (!CheckSignature(body, signature.First()))
                {
                    Fail(RequestManager.RequestErrorType.BadSignature, request, body);
                    return;
                }
                // A signed error package ends this page. When CheckApiTokenInvalid returns true,
                // nothing is reported here.
                if (TryParseServerError(body, out ServerErrorPackageEmbeded serverError))
                {
                    if (!await CheckApiTokenInvalid(serverError, request))
                    {
                        Fail(RequestManager.RequestErrorType.ServerHandledError, request, body, serverError.Message);
                    }
                    return;
                }

                object result;
                try
                {
                    result = await ParseResponse(body, request.ReturnType, request.IgnoreFields);
                }
                catch (Exception e)
                {
                    Fail(RequestManager.RequestErrorType.ParseError, request, body, e.Message);
                    return;
                }

                // A finished request is removed before OnOK and unlocking, so IsBlocked no longer
                // counts it.
                var ended = !request.HasMoreData(result);
                if (ended)
                {
                    _requests.TryRemove(request.ID, out _);
                }
                // Posted to the main thread, so OnOK may run after unlocked requests have been
                // sent. Each page gets its own call, with ended false until the last one.
                Device.BeginInvokeOnMainThread(() => request.OnOK?.Invoke(request, result, ended));
                // Runs for every page, but the base Unlock drops a blocker only once ended is
                // true.
                await UnlockRequests(request, result, ended);
                if (ended)
                {
                    return;
                }
                // The loop then signs and posts again whatever JSON and URL the request holds
                // after this call.
                request.GetNextPage();
            }
        }

        private void Fail(RequestManager.RequestErrorType error, WebRequest request, string body, string message = "")
        {
            // A request taken out with TryRemoveRequest while in flight gets no answer.
            if (!IsPending(request))
            {
                return;
            }
            // The request is removed without calling UnlockRequests. OnFailed gets the error type,
            // the body (empty if no answer came) and a message.
            _requests.TryRemove(request.ID, out _);
            Device.BeginInvokeOnMainThread(() => request.OnFailed?.Invoke(error, request, body, message));
        }
    }
}
