/*
 * Web request whose response is declared as a string. It keeps its done and error callbacks in its
 * own properties and does no paging.
 */
using weldeLix.Services.WebRequests;

namespace weldeLix.Models.Requests
{
    public class ExtraWebRequest : WebRequest
    {
        /// <summary>
        /// Stored here rather than in OnOK and OnFailed, which BasicWebRequest fills; this
        /// constructor also leaves ID unset.
        /// </summary>
        internal RequestManager.OnDone OnDone { get; private set; }
        internal RequestManager.OnError OnError { get; private set; }

        public ExtraWebRequest(string url, string json, RequestManager.OnDone onDone,
            RequestManager.OnError onError)
        {
            OnDone = onDone;
            OnError = onError;
            URL = url;
            JSON = json;
            ReturnType = typeof(string);
        }
        
        public override void GetNextPage()
        {
            return;
        }

        public override bool HasMoreData(object dato)
        {
            return false;
        }
    }
}
