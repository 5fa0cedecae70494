/*
 * One page of a numbered listing: the page size, the page number read from pageNum, the total
 * count, and the items read from dataList.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace UiPath.Portal.Client.AiFabric.Models
{
    public class EntityCollection<T>
    {
        public int PageSize { get; set; }
        [JsonProperty("pageNum")]
        public int Page { get; set; }
        public int TotalCount { get; set; }
        [JsonProperty("dataList")]
        public List<T> Items { get; set; }
    }
}
