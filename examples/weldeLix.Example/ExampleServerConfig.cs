/*
 * Server settings for the example: all three environments share one URL and API version "1", and
 * the current server is always the development one, so the login and registration URLs are built
 * on that URL.
 */
using System;
using weldeLix.Services.WebRequests;

namespace weldeLix.Example
{
    /// <summary>
    /// The back end's address comes from the WELDELIX_SERVER setting, by default the server
    /// stand-in on this machine.
    /// </summary>
    public class ExampleServerConfig : ServerConfig
    {
        /// <summary>
        /// Read once, when the class is first used, so later changes to the variable are not seen;
        /// the URL must end in a slash, since paths such as login are appended to it directly.
        /// </summary>
        private static readonly string ServerUrl = Environment.GetEnvironmentVariable("WELDELIX_SERVER") ?? "http://127.0.0.1:5080/";

        public override string ApiBundle => "com.example.weldelix";
        public override string ApiKey => "weldelix-example-key";
        public override string Module => "almacen/";
        public override string ModuleVersion => "v1/";
        protected override string ProductionServerUrl => ServerUrl;
        protected override string PreProductionServerUrl => ServerUrl;
        protected override string DevelopmentServerUrl => ServerUrl;
        protected override string ProductionServerApi => "1";
        protected override string PreProductionServerApi => "1";
        protected override string DevelopmentServerApi => "1";

        public override string GetCurrentServerUrl() => DevelopmentServerUrl;
        public override string GetCurrentServerApi() => DevelopmentServerApi;
        public override string GetRegistrationUrl() => GetCurrentServerUrl() + "register";
        public override string GetLoginUrl() => GetCurrentServerUrl() + "login";
    }
}
