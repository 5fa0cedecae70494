/*
 * Shared names and timings for the queue: queue and stage names, file and directory names, the
 * status pipe name, metadata log extensions, and the wait intervals used between processing and
 * transporting steps.
 */
using System.Diagnostics.CodeAnalysis;
using UiPath.ProcessDiscovery.Queue.Helpers;

namespace UiPath.ProcessDiscovery.Queue.Settings
{
    [ExcludeFromCodeCoverage]
    public static class QueueConstants
    {
        #region Queue Stages

        /// <summary>
        /// Unlike the rest, these two are static fields rather than const. They can be reassigned
        /// at runtime and are read at runtime, not copied into callers at compile time.
        /// </summary>
        public static string ArchivingQueueName = "zip";
        public static string TransportQueueName = "transport";
        /// <summary>
        /// Migration1 writes these same two names as string literals into the stages collection, so
        /// these values must stay in step with it.
        /// </summary>
        public const string ProcessingQueuePreProcessingStageKey = ".before";
        public const string ProcessingQueuePostProcessingStageKey = ".after";

        /// <summary>
        /// These two are in seconds, whereas the Queue settings region below uses milliseconds.
        /// </summary>
        public const int ProcessingTaskWaitingTimeSeconds = 40;
        public const int TransportingTaskWaitingTimeSeconds = 100;

        #endregion

        #region Files Names

        /// <summary>
        /// Fixed names of files kept in queue folders; changing one means files written under the
        /// old name are no longer found by that name.
        /// </summary>
        public const string InfoFileName = "info.json";
        public const string InitFileName = "Initialization_result.queue";
        public const string ErrorFileName = "errors.json";
        public const string ResetFileName = "reset.queue";
        public const string TokenFileName = "Settings";
        /// <summary>
        /// These two directory names start with a dot. NetworkSharedFolderDataUpload appends the
        /// telemetry one under each archive folder.
        /// </summary>
        public const string SkippedDirectoryName = ".skipped";
        public const string TelemetryDirectoryName = ".telemetry";

        #endregion

        #region Directories

        /// <summary>
        /// Folder names for the local queue layout.
        /// </summary>
        public const string QueueWorkingDirectoryName = "Queue";
        public const string CapturedDirectoryName = "Captured";
        public const string ProcessedDirectoryName = "Processed";
        public const string ReadyDirectoryName = "Ready";
        public const string TempDirectoryName = "Temp";

        #endregion

        #region Named pipes

        public const string QueueStatusNamedPipeName = "uipath-task-mining-status-pipe";

        #endregion

        #region Metadata

        /// <summary>
        /// Two distinct extensions that tell recorder metadata logs apart from queue metadata logs.
        /// </summary>
        public const string RecorderMetadataLogExtension = ".recorder";
        public const string QueueMetadataLogExtension = ".queue";

        #endregion
        
        #region Queue settings

        /// <summary>
        /// Every timing in this region is in milliseconds. For example,
        /// DelayBetweenUploadRequestsChecksMs of 120000 is two minutes, and
        /// WaitBeforeTransportingStartedMs of 30000 is thirty seconds.
        /// </summary>
        public const int WaitWhenSuccessItemAtStageProcessingMs = 200;
        public const int WaitWhenNoItemToProcessMs = 3000;
        public const int WaitAfterItemProcessedMs = 1000;
        public const int WaitAfterItemProcessingFailedMs = 5000;
        public const int WaitWhenFailedItemAtStageProcessingMs = 3000;
        public const int WaitBeforeTransportingStartedMs = 30000;
        public const int DelayBetweenTransportsMs = 1000;
        public const int DelayBetweenUploadRequestsChecksMs = 120000;
        public const int WaitWhenNoTransportingItemMs = 3000;
        public const int WaitWhenFailedTransportingItemMs = 3000;
        
        /// <summary>
        /// A property key string, not a timing value.
        /// </summary>
        public const string MaxRetryAttemptsOnStepProperty = "MaxRetryAttemptsOnStep";

        #endregion
}
}
