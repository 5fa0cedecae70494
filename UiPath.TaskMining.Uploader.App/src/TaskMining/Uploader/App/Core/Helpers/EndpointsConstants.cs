/*
 * Holds the configuration section keys that App passes to GetSection, and the relative paths that
 * AppSettingsHelper appends to a custom service URL.
 */
namespace TaskMining.Uploader.App.Core.Helpers
{
    public class EndpointsConstants
    {
        // configs section
        public const string AuthConfigSection = "Auth";
        public const string AppDataConfigSection = "AppData";
        public const string EndpointsConfigSection = "Endpoints";
        public const string LimitsConfigSection = "Limits";
        public const string UploadingConfigSection = "Uploading";
        public const string ServiceUrlConfig = "ServiceUrl";

        /// <summary>
        /// Combine keeps the {organization} and {tenant} tokens as literal text in the resulting
        /// addresses.
        /// </summary>
        public const string IdentityServiceExtUrl = "identity_/";
        public const string OrganizationServiceExtUrl = "portal_/";
        public const string PortalServiceExtUrl = "{organization}/portal_/home";
        public const string AiCenterExtUrl = "{organization}/{tenant}/aifabric_";
        public const string TaskMiningExtUrl = "{organization}/{tenant}/taskmining_";
        public const string DiscoveryServiceExtUrl = "discovery_/";
    }
}
