/*
 * Holds string constants for portal API path segments, service type names and error messages, plus
 * one numeric default for the HTTP client. Nothing here is computed. Changing a value changes the
 * path or text of every call that reads it, so the values must match what the servers expect.
 */
namespace UiPath.Portal.Client.Core
{
    public static class PortalClientConstants
    {
        /// <summary>
        /// Path segments that name the scope of a call, either organization or tenant.
        /// </summary>
        public static class CommonUrlSegments
        {
            public const string Organization = "organization";
            public const string Tenant = "tenant";
        }

        /// <summary>
        /// License route segments, plus the two service type names taskmining and taskcapture.
        /// </summary>
        public static class LicenseEndpoints
        {
            public const string LicenseEndpointApiSegment = "api";
            public const string AccountLicenseEndpointApiSegment = "account";
            public const string ServiceLicenseEndpointApiSegment = "service-license";
            public const string LicenseStatusEndpointApiSegment = "status";
            public const string LicenseProductsEndpointApiSegment = "products";
            public const string TaskMiningServiceType = "taskmining";
            public const string TaskCaptureServiceType = "taskcapture";
        }

        /// <summary>
        /// DefaultVersion is v1, and the other five constants are ai-prefixed service segments.
        /// </summary>
        public static class AifEndpoints
        {
            public const string DefaultVersion = "v1";
            public const string AppManagerSegment = "ai-appmanager";
            public const string DeployerSegment = "ai-deployer";
            public const string HelperSegment = "ai-helper";
            public const string PackageManagerSegment = "ai-pkgmanager";
            public const string TrainerSegment = "ai-trainer";
        }

        /// <summary>
        /// TaskMiningSourceType holds the code TM, and the other four are lowercase segments.
        /// </summary>
        public static class AHEndpoints
        {
            public const string TaskMiningSourceType = "TM";
            public const string QuestionnaireSchema = "questionnaireschema";
            public const string IdeaFromScheme = "idea-from-schema";
            public const string Automations = "automations";
            public const string Hierarchy = "hierarchy";
        }

        /// <summary>
        /// Fixed message texts; SeeExceptionDetails sends the reader to an inner exception.
        /// </summary>
        public static class Messages
        {
            public const string DefaultErrorMessage = "Failed to execute Api Request";
            public const string SeeExceptionDetails = "See inner exception for details.";
        }

        /// <summary>
        /// These are const values, so assemblies built against them keep the old number until they
        /// are rebuilt.
        /// </summary>
        public static class ApiHttpClient
        {
            /// <summary>
            /// Gets the default number of exceptions allowed before the circuit is broken
            /// </summary>
            public const int ExceptionsAllowedBeforeBreaking = 5;
        }
    }
}
