/*
 * Request body for UploadDocument, serialized as JSON by UseJsonBody. It carries the submitter,
 * title, description, numeric type id, an embed link of any JSON type, and the file part.
 */
using Newtonsoft.Json;

namespace TaskMining.Portal.Client.AutomationHub.Models.Payloads
{
    public class AhDocumentPayload
    {
        [JsonProperty("submitter")]
        public string Submitter { get; set; }
        [JsonProperty("document_title")]
        public string DocumentTitle { get; set; }
        [JsonProperty("document_description")]
        public string DocumentDescription { get; set; }
        [JsonProperty("document_type_id")]
        public int DocumentTypeId { get; set; }
        [JsonProperty("embed_link")]
        public object EmbedLink { get; set; }
        [JsonProperty("file")]
        public AhFilePayload File { get; set; }
    }
}
