/*
 * Operations on the stored files of a queue item, each reporting its outcome as a Result.
 * GetProcessingResults gives a Maybe, which may hold no file.
 */
using System.IO.Abstractions;
using TaskMining.Common;
using UiPath.ProcessDiscovery.Queue.Interfaces;
using UiPath.ProcessDiscovery.Queue.Settings;

namespace UiPath.ProcessDiscovery.Queue
{
    public interface IDataStorageProvider : IQueueService
    {
        Result RemoveStagesData(QueueItem queueItem);

        Result RemoveProcessingResults(QueueItem queueItem);

        Result MoveActionDataToSkippedFolder(QueueItem queueItem);

        Result SaveResult(QueueItem queueItem, ProcessingOutput result);

        Result RemoveOriginalScreenshot(QueueItem queueItem);

        Result MoveProcessingResultsToReady(QueueItem queueItem);

        Maybe<IFileInfo> GetProcessingResults(QueueItem queueItem);

        /// <summary>
        /// The one member that takes no QueueItem, so it works on storage as a whole rather than on
        /// a single item.
        /// </summary>
        Result SyncMetadataLogFolderWithArchiving();
    }
}
