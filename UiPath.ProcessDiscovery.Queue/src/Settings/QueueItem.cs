/*
 * Pairs a Screenshot with a mutable list of completed stage names and a metadata map keyed by
 * KnownMetadata. The screenshot is fixed at construction; stages and metadata can change
 * afterwards.
 */
using System.Collections.Generic;
using UiPath.ProcessDiscovery.Queue.Interfaces.Enums;
using UiPath.ProcessDiscovery.Queue.Storage;

namespace UiPath.ProcessDiscovery.Queue.Settings
{
    public class QueueItem
    {
        public List<string> StagesDone { get; set; } = new List<string>();

        public Screenshot Screenshot { get; }

        /// <summary>
        /// A read-only view of the private dictionary, so changes must go through SetMetadata.
        /// </summary>
        public IReadOnlyDictionary<KnownMetadata, object> Metadata => _metadata;

        private readonly Dictionary<KnownMetadata, object> _metadata = new Dictionary<KnownMetadata, object>();

        public QueueItem(Screenshot screenshot)
        {
            Screenshot = screenshot;
        }

        public void SetMetadata(KnownMetadata key, object value)
        {
            // Indexer assignment adds the key or overwrites it, so setting the same key twice
            // keeps only the last value.
            _metadata[key] = value;
        }

        public object GetMetadata(KnownMetadata key)
        {
            // On a missing key, TryGetValue leaves value null, so null is returned. A key stored
            // with a null value looks the same to callers.
            _metadata.TryGetValue(key, out object value);
            return value;
        }
    }
}
