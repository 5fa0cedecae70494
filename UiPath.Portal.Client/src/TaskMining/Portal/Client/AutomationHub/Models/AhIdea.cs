/*
 * JSON model of an idea returned by GetIdea and SubmitIdea, with a numeric process id beside a
 * Guid process_uuid.
 */
using Newtonsoft.Json;
using System;

namespace TaskMining.Portal.Client.AutomationHub.Models
{
    public class AhIdea
    {
        [JsonProperty(PropertyName = "process_id")]
        public int Id { get; set; }

        [JsonProperty(PropertyName = "process_slug")]
        public string Slug { get; set; }

        [JsonProperty(PropertyName = "process_name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "process_uuid")]
        public Guid ProcessUuid { get; set; }
    }
}
