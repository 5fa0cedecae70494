/*
 * File part of an upload payload; the content travels inline as a string, and file_encoding names
 * its encoding.
 */
using Newtonsoft.Json;

namespace TaskMining.Portal.Client.AutomationHub.Models.Payloads
{
    public class AhFilePayload
    {
        [JsonProperty("file_name")]
        public string FileName { get; set; }
        [JsonProperty("mimetype")]
        public string Mimetype { get; set; }
        [JsonProperty("file_content")]
        public string FileContent { get; set; }
        [JsonProperty("file_encoding")]
        public string FileEncoding { get; set; }
    }
}
