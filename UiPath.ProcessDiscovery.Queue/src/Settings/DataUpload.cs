/*
 * Base settings inherited by every upload variant. Defaults: local files are deleted after upload,
 * up to 10 uploads run in parallel, each file gets 5 attempts, and results batching is on.
 */
using System.Diagnostics.CodeAnalysis;

namespace UiPath.ProcessDiscovery.Queue.Settings
{
    [ExcludeFromCodeCoverage]
    public abstract class DataUpload
    {
        public bool DeleteLocalAfterUpload { get; set; } = true;

        public int MaxParallelUploads { get; set; } = 10;

        public int MaxFileUploadAttempts { get; set; } = 5;

        public bool ResultsBatching { get; set; } = true;
    }
}
