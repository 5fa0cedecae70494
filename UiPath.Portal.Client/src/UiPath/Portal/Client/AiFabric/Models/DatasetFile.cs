/*
 * Describes one stored blob in a dataset listing: its name, content and blob type, media link,
 * size and creation time.
 */
namespace UiPath.Portal.Client.AiFabric.Models
{
    public class DatasetFile
    {
        public string BlobName { get; set; }
        public string ContentType { get; set; }
        public string MediaLink { get; set; }
        public string BlobType { get; set; }
        public long BlobSize { get; set; }
        public long CreateTime { get; set; }
    }
}
