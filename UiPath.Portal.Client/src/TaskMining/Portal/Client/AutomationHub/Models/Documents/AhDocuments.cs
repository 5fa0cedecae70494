/*
 * One page of a process's documents from GetDocuments, with the server's paging counters beside
 * the list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TaskMining.Portal.Client.AutomationHub.Models.Documents
{
    public class AhDocuments
    {
        [JsonProperty("page")]
        public int Page { get; set; }

        [JsonProperty("pageSize")]
        public int PageSize { get; set; }

        [JsonProperty("totalItems")]
        public int TotalItems { get; set; }

        [JsonProperty("totalPages")]
        public int TotalPages { get; set; }

        [JsonProperty("documents")]
        public List<AhDocument> Documents { get; set; }
    }
}
