using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using weldeLix.Services.WebRequests;

namespace weldeLix.Models
{
    /// <summary>
    /// A request sent through RequestManager: where and what it sends, how its answer is read,
    /// which requests it waits for, and who is told of the result.
    /// </summary>
    public abstract class WebRequest
    {
        public string ID { get; set; }
        public string URL { get; set; }
        public string JSON { get; set; }
        public Type ReturnType { get; set; }
        public RequestManager.OnDone OnOK { get; set; }
        public RequestManager.OnError OnFailed { get; set; }

        /// <summary>
        /// IDs of the requests that must finish before this one is sent.
        /// </summary>
        public List<string> BlockingRequests { get; set; } = new List<string>();
        public ConcurrentDictionary<string, string> RequestHeaders { get; set; }
        public string ApiToken { get; set; }

        /// <summary>
        /// Fields of the answer that the return type lacks are ignored instead of failing the parse.
        /// </summary>
        public bool IgnoreFields { get; set; }
        public RequestManager.RequestStatus Status { get; set; }

        public void Assign_UID(string uid)
        {
            ID = uid;
        }

        /// <summary>
        /// A copy with lists and headers of its own, so a registered template can be sent again.
        /// </summary>
        public WebRequest Clone()
        {
            var copy = (WebRequest)MemberwiseClone();
            copy.BlockingRequests = BlockingRequests?.ToList();
            copy.RequestHeaders = RequestHeaders == null ? null : new ConcurrentDictionary<string, string>(RequestHeaders);
            return copy;
        }

        public abstract bool HasMoreData(object dato);

        public abstract void GetNextPage();

        /// <summary>
        /// Called when a request this one waits for has answered; once that request has ended it
        /// no longer blocks. Says whether nothing blocks this request any more.
        /// </summary>
        public virtual Task<bool> Unlock(WebRequest request, object UnlockingRequestData, bool ended)
        {
            if (ended)
            {
                BlockingRequests?.Remove(request.ID);
            }
            return Task.FromResult(BlockingRequests == null || BlockingRequests.Count == 0);
        }
    }
}
