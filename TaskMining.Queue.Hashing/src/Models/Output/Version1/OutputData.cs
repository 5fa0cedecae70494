using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace TaskMining.Queue.Hashing.Models.Output.Version1
{
    public class OutputData
    {
        public OutputData()
        {
            Contexts = new List<OutputDataContext>();
            Items = new List<OutputDataCollectionItem>();
            Metadata = new List<KeyValuePair<string, string>>();
        }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<OutputDataContext> Contexts { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<OutputDataCollectionItem> Items { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<KeyValuePair<string, string>> Metadata { get; set; }

        public void Normalize()
        {
            var newContexts = Items
                .Select(x => x.Context)
                .Where(x => x != null)
                .Distinct()
                .ToList();

            for (var i = 0; i < newContexts.Count; i++)
            {
                newContexts[i].ContextId = $"context-{i}";
            }

            Contexts = newContexts;

            foreach (var item in Items)
            {
                item.ContextId = item.Context?.ContextId;
            }
        }
    }
}
