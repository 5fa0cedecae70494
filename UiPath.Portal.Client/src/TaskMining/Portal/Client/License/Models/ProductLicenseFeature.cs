/*
 * A code/value pair that describes one feature of a ProductLicense.
 */
namespace TaskMining.Portal.Client.License.Models
{
    using Newtonsoft.Json;

    public class ProductLicenseFeature
    {
        [JsonProperty("code")]
        public string Code;

        [JsonProperty("value")]
        public string Value;
    }
}
