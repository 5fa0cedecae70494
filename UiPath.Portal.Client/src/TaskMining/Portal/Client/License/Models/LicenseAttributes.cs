/*
 * Binds the license status record returned by GetProductLicenseAttributes into public fields named
 * by JsonProperty.
 */
namespace TaskMining.Portal.Client.License.Models
{
    using System;
    using Newtonsoft.Json;

    public class LicenseAttributes
    {
        [JsonProperty("accountId")]
        public string AccountId;

        [JsonProperty("serviceScopeId")]
        public string ServiceScopeId;

        [JsonProperty("serviceType")]
        public string ServiceType;

        [JsonProperty("subscriptionPlan")]
        public string SubscriptionPlan;

        [JsonProperty("licenseStatus")]
        public LicenseStatus LicenseStatus;

        /// <summary>
        /// Parsed as a DateTime, unlike the long-valued dates of AccountLicense.
        /// </summary>
        [JsonProperty("expireDate")]
        public DateTime ExpireDate;

        [JsonProperty("userLicensingEnabled")]
        public bool UserLicensingEnabled;
    }
}
