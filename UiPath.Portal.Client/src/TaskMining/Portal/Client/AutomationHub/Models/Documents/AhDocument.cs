/*
 * JSON model of one document, used in the listing page and as upload result data. Snake_case JSON
 * names are mapped through JsonProperty. Creation and update times arrive twice, as DateTime and
 * as epoch numbers. Nested objects describe the stored file, its file type and the user.
 */
using Newtonsoft.Json;
using System;
using TaskMining.Portal.Client.AutomationHub.Models.Users;

namespace TaskMining.Portal.Client.AutomationHub.Models.Documents
{
    public class AhDocument
    {
        [JsonProperty("document_id")]
        public int DocumentId { get; set; }

        [JsonProperty("process_id")]
        public int ProcessId { get; set; }

        /// <summary>
        /// Typed as object, so Newtonsoft keeps whatever JSON value arrives, a primitive or a
        /// JToken, without conversion.
        /// </summary>
        [JsonProperty("embed_link")]
        public object EmbedLink { get; set; }

        [JsonProperty("file_id")]
        public object FileId { get; set; }

        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("created_epoch")]
        public long CreatedEpoch { get; set; }

        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; }

        [JsonProperty("updated_epoch")]
        public long UpdatedEpoch { get; set; }

        [JsonProperty("created_user_id")]
        public int CreatedUserId { get; set; }

        /// <summary>
        /// Active and deleted states are int flags, not bools.
        /// </summary>
        [JsonProperty("document_is_active")]
        public int DocumentIsActive { get; set; }

        [JsonProperty("document_is_deleted")]
        public int DocumentIsDeleted { get; set; }

        [JsonProperty("document_uuid")]
        public string DocumentUuid { get; set; }

        /// <summary>
        /// Mapped as a string here, whereas AhDocumentPayload sends document_type_id as an int.
        /// </summary>
        [JsonProperty("document_type_id")]
        public string DocumentTypeId { get; set; }

        [JsonProperty("updated_user_id")]
        public string UpdatedUserId { get; set; }

        [JsonProperty("document_title")]
        public string DocumentTitle { get; set; }

        [JsonProperty("document_description")]
        public string DocumentDescription { get; set; }

        [JsonProperty("document_slug")]
        public string DocumentSlug { get; set; }

        [JsonProperty("file")]
        public AhFile File { get; set; }

        [JsonProperty("file_type")]
        public AhFileType FileType { get; set; }

        [JsonProperty("user")]
        public AhUser User { get; set; }

        [JsonProperty("process_slug")]
        public string ProcessSlug { get; set; }
    }
}
