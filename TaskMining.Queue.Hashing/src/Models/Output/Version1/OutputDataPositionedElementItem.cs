/*
 * A value element that adds a Type string and an IsActive flag to the positioned item.
 */
using Newtonsoft.Json;

namespace TaskMining.Queue.Hashing.Models.Output.Version1
{
    public class OutputDataPositionedElementItem : OutputDataPositionedItem
    {
        public string Type { get; set; }

        /// <summary>
        /// False is the default, so inactive elements carry no IsActive key in the JSON.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsActive { get; set; }
    }
}
