/*
 * One licensed product with its code, quantity and feature list, returned by GetProductLicense and
 * nested in AccountLicense.
 */
namespace TaskMining.Portal.Client.License.Models
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public class ProductLicense
    {
        [JsonProperty("code")]
        public string Code;

        [JsonProperty("quantity")]
        public int Quantity;

        [JsonProperty("features")]
        public List<ProductLicenseFeature> Features;
    }
}
