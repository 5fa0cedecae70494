/*
 * Tenant record mapped from camel-case JSON names, with a computed activity flag.
 */
using Newtonsoft.Json;

namespace UiPath.Portal.Client.Models
{
    public class Tenant
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "globalId")]
        public string GlobalId { get; set; }

        [JsonProperty(PropertyName = "enableBasicAuth")]
        public bool? EnableBasicAuth { get; set; }

        [JsonProperty(PropertyName = "status")]
        public TenantServiceStatus Status { get; set; }

        /// <summary>
        /// Not serialized. A tenant counts as active when its status is Enabled or Unknown; any
        /// other status makes it inactive.
        /// </summary>
        [JsonIgnore]
        public bool IsActive => this.Status == TenantServiceStatus.Enabled || this.Status == TenantServiceStatus.Unknown;
    }
}
