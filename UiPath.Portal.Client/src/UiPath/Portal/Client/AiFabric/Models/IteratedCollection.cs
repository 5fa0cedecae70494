/*
 * A token-paged listing: the items read from dataList and the token for the following page.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace UiPath.Portal.Client.AiFabric.Models
{
    public class IteratedCollection<T>
    {
        public string NextPageToken { get; set; }

        [JsonProperty("dataList")]
        public List<T> Items { get; set; }
    }
}
