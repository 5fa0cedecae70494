/*
 * Progress snapshot with nested processing and uploading state and counters, a captured-screenshot
 * count and an optional error. Older flat counters are kept beside the nested metrics and marked
 * obsolete. Nested objects are created with the snapshot, so a new one never has null sections.
 */
using System.Diagnostics.CodeAnalysis;

namespace UiPath.ProcessDiscovery.Queue.Communication.Status.Models
{
    [ExcludeFromCodeCoverage]
    public class QueueProgressStatus
    {
        /// <summary>
        /// Starts as a fresh instance; callers fill the counters rather than assign a new object.
        /// </summary>
        public ProcessingProgressStatus ProcessingProgress { get; set; } = new ProcessingProgressStatus();

        public UploadingProgressStatus UploadingProgress { get; set; } = new UploadingProgressStatus();

        /// <summary>
        /// Marked obsolete; the same counts exist under ProcessingProgress.Progress.
        /// </summary>
        [System.Obsolete]
        public int NumberOfProcessedScreenshots { get; set; }
        [System.Obsolete]
        public int NumberOfSkippedScreenshots { get; set; }
        [System.Obsolete]
        public long ProcessedItemsSize { get; set; }

        public int CapturedScreenshotsCount { get; set; }

        public QueueError? QueueError { get; set; }
    }

    [ExcludeFromCodeCoverage]
    public class ProcessingProgressStatus
    {
        public ProcessingState CurrentState { get; set; }
        public Metrics Progress { get; set; } = new Metrics();

        /// <summary>
        /// A separate Metrics type from UploadingProgressStatus.Metrics; each must be qualified by
        /// its outer class outside these types.
        /// </summary>
        public class Metrics
        {
            public int ProcessedScreenshotsCount { get; set; }
            public int SkippedScreenshotsCount { get; set; }
            public long ProcessedItemsSize { get; set; }
        }
    }
    
    [ExcludeFromCodeCoverage]
    public class UploadingProgressStatus
    {
        public TransportingState CurrentState { get; set; }
        public Metrics Progress { get; set; } = new Metrics();

        public class Metrics
        {
            public int UploadedScreenshotsCount { get; set; }
            public int SkippedScreenshotsCount { get; set; }
        }
    }
}
