/*
 * Paged sync request that sends a JSON body holding the last-item date, the page size and the page
 * number. It advances the page on demand and decides from each returned list whether another page
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using weldeLix.Models.DOs;
using weldeLix.Services.Synchronization;
using weldeLix.Services.WebRequests;
using Newtonsoft.Json;

namespace weldeLix.Models.Requests
{
    public class SyncWebRequestSimple : SyncWebRequest
    {
        public int PageSize { get; set; }
        public DataSyncManager.SyncJsonFormat SyncJsonFormat { get; set; }

        /// <summary>
        /// Must run before GetNextPage, which increments SyncJsonFormat.Page and needs the object
        /// this method builds.
        /// </summary>
        public override void SetRequestData(string uid, string url, string lastItemData, int pagesize, int page,
            Type returnType, List<string> blocking, DataSyncManager.SyncProcess process)
        {
            SyncJsonFormat = new DataSyncManager.SyncJsonFormat
            {
                Date = lastItemData, PageSize = pagesize, Page = page,
            };

            PageSize = pagesize;
            URL = url;
            JSON = JsonConvert.SerializeObject(SyncJsonFormat);
            ID = uid;
            ReturnType = returnType;
            BlockingRequests = blocking;
        }

        /// <summary>
        /// Re-serializes after the increment so the next send asks for the following page.
        /// </summary>
        public override void GetNextPage()
        {
            SyncJsonFormat.Page++;
            JSON = JsonConvert.SerializeObject(SyncJsonFormat);
        }

        /// <summary>
        /// Only list result types can page. With PageSize 50, a 50-item reply means more data and a
        /// 37-item reply means done; a PageSize of -1 turns paging off.
        /// </summary>
        public override bool HasMoreData(object dato)
        {
            if (ReturnType.IsGenericType &&
                ReturnType.GetGenericTypeDefinition() ==
                typeof(List<>))
            {
                return PageSize != -1 && !(((System.Collections.IList) dato).Count < PageSize);
            }

            return false;
        }

        /// <summary>
        /// Adds nothing to the base unlock.
        /// </summary>
        public override async Task<bool> Unlock(WebRequest request,object UnlockingRequestData, bool ended)
        {
            return await base.Unlock(request,UnlockingRequestData,ended);
        }
    }
}
