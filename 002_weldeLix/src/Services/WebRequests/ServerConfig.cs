/*
 * Describes one server setup: the credentials, the module path and the URL and API version for
 * each of three environments. Subclasses choose the current URL and API; GetEnvironment classifies
 * the current URL by substring match, and any extra headers are copied onto every request.
 */
using System.Collections.Generic;

namespace weldeLix.Services.WebRequests
{
    public abstract class ServerConfig
    {
        public abstract string ApiBundle { get; }
        public abstract string ApiKey { get; }
        public abstract string Module { get; }
        public abstract string ModuleVersion { get; }
        protected abstract string ProductionServerUrl { get; }
        protected abstract string PreProductionServerUrl { get; }
        protected abstract string DevelopmentServerUrl { get; }
        protected abstract string ProductionServerApi { get; }
        protected abstract string PreProductionServerApi { get; }
        protected abstract string DevelopmentServerApi { get; }
        public abstract string GetCurrentServerUrl();
        public abstract string GetCurrentServerApi();
        public abstract string GetRegistrationUrl();
        public abstract string GetLoginUrl();

        /// <summary>
        /// Returns an empty dictionary by default, so RequestManager adds no extra headers.
        /// </summary>
        public virtual Dictionary<string, string> GetExtraRequestHeaders() => new Dictionary<string, string>();

        public string GetEnvironment()
        {
            var url = GetCurrentServerUrl();
            // Development is checked first, then pre-production, and anything matching neither
            // counts as "PRO".
            if (url.Contains(DevelopmentServerUrl))
            {
                return "DEV";
            }
            else if (url.Contains(PreProductionServerUrl))
            {
                return "PRE";
            }
            else
            {
                return "PRO";
            }
        }
    }
}
