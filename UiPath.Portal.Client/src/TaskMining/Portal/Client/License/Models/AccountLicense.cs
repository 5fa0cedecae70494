/*
 * Binds one account license entry returned by GetAccountLicenses; each JsonProperty maps a
 * camelCase JSON name onto a member.
 */
namespace TaskMining.Portal.Client.License.Models
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public class AccountLicense
    {
        [JsonProperty("accountId")]
        public Guid AccountId { get; set; }

        [JsonProperty("bundleCode")]
        public string BundleCode { get; set; }

        /// <summary>
        /// Start and end dates are kept as raw long numbers; no date conversion happens here.
        /// </summary>
        [JsonProperty("startDate")]
        public long StartDate { get; set; }

        [JsonProperty("endDate")]
        public long EndDate { get; set; }

        [JsonProperty("gracePeriod")]
        public int GracePeriod { get; set; }

        [JsonProperty("licenseCode")]
        public string LicenseCode { get; set; }

        [JsonProperty("licenseStatus")]
        public LicenseStatus LicenseStatus { get; set; }

        /// <summary>
        /// A public field, not a property; Newtonsoft.Json still reads and writes it through the
        /// JsonProperty attribute.
        /// </summary>
        [JsonProperty("products")]
        public List<ProductLicense> Products;

        [JsonProperty("subscriptionCode")]
        public string SubscriptionCode { get; set; }

        [JsonProperty("subscriptionPlan")]
        public string SubscriptionPlan { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
