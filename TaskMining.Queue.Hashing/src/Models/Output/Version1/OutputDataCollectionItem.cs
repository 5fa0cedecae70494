/*
 * A CV item pairing a label with a value element. It is tied to its context through ContextId in
 * the JSON, while the Context object reference stays out of serialization.
 */
using Newtonsoft.Json;

namespace TaskMining.Queue.Hashing.Models.Output.Version1
{
    public class OutputDataCollectionItem
    {
        [JsonIgnore]
        public OutputDataContext Context { get; set; }

        /// <summary>
        /// Left out of the JSON when null.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ContextId { get; set; }

        public OutputDataLabel Label { get; set; }

        public OutputDataPositionedElementItem Value { get; set; }
    }
}
