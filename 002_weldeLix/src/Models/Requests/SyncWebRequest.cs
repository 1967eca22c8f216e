/*
 * Abstract paged sync request. Subclasses must accept the URL, last-item marker, page size and
 * number, result type and blocking list through SetRequestData.
 */
using System.Collections.Generic;
using weldeLix.Services.Synchronization;

namespace weldeLix.Models.Requests
{
    public abstract class SyncWebRequest : WebRequest
    {
        public abstract void SetRequestData(string uid, string url, string lastItemData, int pagesize, int page,
            System.Type returnType, List<string> blocking, DataSyncManager.SyncProcess process);
    }
}
