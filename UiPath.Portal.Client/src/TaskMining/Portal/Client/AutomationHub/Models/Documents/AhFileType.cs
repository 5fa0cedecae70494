/*
 * Names a document's file type, keeping its id, display name and key as strings.
 */
using Newtonsoft.Json;

namespace TaskMining.Portal.Client.AutomationHub.Models.Documents
{
    public class AhFileType
    {
        [JsonProperty("file_type_id")]
        public string FileTypeId { get; set; }

        [JsonProperty("file_type_name")]
        public string FileTypeName { get; set; }

        [JsonProperty("file_type_key")]
        public string FileTypeKey { get; set; }
    }
}
