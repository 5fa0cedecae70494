/*
 * Dataset model exchanged as JSON; Id and TenantId are left out of the serialized output while
 * they equal Guid.Empty, so new datasets go out without them.
 */
using Newtonsoft.Json;

namespace UiPath.Portal.Client.AiFabric.Models
{
    public class Dataset
    {
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public System.Guid Id { get; set; }
        public System.Guid ProjectId { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public System.Guid TenantId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
