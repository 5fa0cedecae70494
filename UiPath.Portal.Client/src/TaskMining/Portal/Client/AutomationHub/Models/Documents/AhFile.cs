/*
 * Describes the stored file behind a document: id, MIME type, stored and original names, size, URL
 * and creation time.
 */
using Newtonsoft.Json;
using System;

namespace TaskMining.Portal.Client.AutomationHub.Models.Documents
{
    public class AhFile
    {
        [JsonProperty("file_id")]
        public int FileId { get; set; }

        [JsonProperty("mimetype")]
        public string Mimetype { get; set; }

        [JsonProperty("filename")]
        public string Filename { get; set; }

        [JsonProperty("filesize")]
        public int Filesize { get; set; }

        [JsonProperty("originalname")]
        public string Originalname { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        /// <summary>
        /// Creation time is mapped both as a DateTime and as an epoch number.
        /// </summary>
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("created_epoch")]
        public long CreatedEpoch { get; set; }
    }
}
