using Newtonsoft.Json;

namespace UiPath.Portal.Client.AiFabric.Models
{
    /// <summary>
    /// BlobPath is never serialized. Only ResolvedBlobPath, with its ProjectId/DatasetId prefix,
    /// reaches the JSON.
    /// </summary>
    public class SignedUrlRequest : SignedUrlRequestBase
    {
        /// <summary>
        /// Gets or sets relative blob name is returned to decouple API from dataset folder structure (downloaded as blob path).
        /// </summary>
        /// <value>File name, for example test_file.txt.</value>
        [JsonIgnore]
        public string BlobPath { get; set; }

        /// <summary>
        /// Gets full path to blob that consists of dataset and blob path parts.
        /// </summary>
        /// <value>Full path to blob.</value>
        public string ResolvedBlobPath => ResolveDatasetPath(BlobPath);
    }
}
