/*
 * Keeps the state of screenshots in the queue's storage: a screenshot is added by id and capture
 * time, and its setters mark stages done or the screenshot as processed, transported or skipped.
 * The queries return the screenshots still to process, with their stage keys already done, and
 * those to transport.
 */
using System;
using System.Collections.Generic;
using TaskMining.Common;
using UiPath.ProcessDiscovery.Queue.Storage;

namespace UiPath.ProcessDiscovery.Queue
{
    public interface IQueueStorageProvider : IQueueService
    {
        Result<AddScreenshotResult> TryAddScreenshot(string screenshotId, DateTime capturedAt);

        Result SetStageToDone(Screenshot screenshot, string stageKey);

        /// <summary>
        /// archivedSize is unsigned, so it can never be negative.
        /// </summary>
        Result SetScreenshotProcessed(Screenshot screenshot, ulong archivedSize);

        Result SetScreenshotTransported(Screenshot screenshot);

        Result SetScreenshotSkippedProcessing(Screenshot screenshot);

        Result SetScreenshotSkippedTransport(Screenshot screenshot);

        IReadOnlyCollection<(Screenshot Screenshot, IReadOnlyCollection<string> DoneStageKeys)> GetScreenshotsToProcess();

        IReadOnlyCollection<Screenshot> GetScreenshotsToTransport();

        Metrics CollectMetrics();

        int ClearTransportedScreenshots();

        Result Stop();
    }
}
