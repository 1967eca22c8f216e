using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using weldeLix.Models;

namespace weldeLix.Services.WebRequests
{
    interface IMakeRequest
    {
        /// <summary>
        /// Requests are identified by uid for lookup and removal.
        /// </summary>
        Task MakeRequest(Models.WebRequest request);
        Task<object> ParseResponse(string result, Type type, bool ignoreMissingFields);
        Task UnlockRequests(Models.WebRequest request, object response, bool ended);
        /// <summary>
        /// Reports whether the uid was removed and returns the removed chain: the request and those
        /// that waited on it.
        /// </summary>
        Task<(bool itWasRemoved, List<Models.WebRequest> ChainRemoved)> TryRemoveRequest(string uid);
        Models.WebRequest GetRequest(string uid);
    }
}
