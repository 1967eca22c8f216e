/*
 * Describes a single-shot web request. The constructor fills in the URL, the JSON body, the
 * expected result type and the callbacks, and gives the request a fresh GUID as its ID.
 */
using System;
using weldeLix.Services.WebRequests;

namespace weldeLix.Models.Requests
{
    public class BasicWebRequest : WebRequest
    {
        public BasicWebRequest(string url, string json, Type returnType, RequestManager.OnDone onOk = null, RequestManager.OnError onError = null)
        {
            this.URL = url;
            this.JSON = json;
            this.ReturnType = returnType;
            this.ID = Guid.NewGuid().ToString();
            this.OnOK = onOk;
            this.OnFailed = onError;
        }

        /// <summary>
        /// Always false, and GetNextPage does nothing, so no follow-up page is ever requested.
        /// </summary>
        public override bool HasMoreData(object dato)
        {
            return false;
        }

        public override void GetNextPage()
        {
            return;
        }
    }
}
