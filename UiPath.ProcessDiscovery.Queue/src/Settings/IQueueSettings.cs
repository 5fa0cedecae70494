/*
 * Settings of the queue: its options are read and written through properties, and the Get methods
 * resolve the working, captured, ready, telemetry and per-item directories. Every path is an
 * IDirectoryInfo or IFileInfo of System.IO.Abstractions, bound by the using aliases above. As a
 * result, paths are abstractions rather than System.IO types.
 */
using System;
using System.Collections.Generic;
using IDirectoryInfo = System.IO.Abstractions.IDirectoryInfo;
using IFileInfo = System.IO.Abstractions.IFileInfo;
using IFileSystem = System.IO.Abstractions.IFileSystem;

namespace UiPath.ProcessDiscovery.Queue.Settings
{
    public interface IQueueSettings
    {
        int MaxNumberOfConsecutiveFailedSteps { get; set; }

        bool DeleteProcessedData { get; set; }

        /// <summary>
        /// The one property without a setter, so callers can read the file system but can't replace
        /// it through this interface.
        /// </summary>
        IFileSystem FileSystem { get; }

        string ProjectId { get; set; }

        string UserId { get; set; }

        List<QueueStage> Stages { get; set; }

        Dictionary<string, string> CommonParameters { get; set; }

        IDirectoryInfo WorkingDirectory { get; set; }

        IDirectoryInfo BaseDirectory { get; set; }

        IDirectoryInfo LogsDirectory { get; set; }

        IFileInfo RecorderSettings { get; set; }

        bool ScanScreenshotsFolder { get; set; }

        bool AllowMultiInstances { get; set; }

        bool DeleteOriginalImage { get; set; }

        bool DeleteSkippedData { get; set; }

        TimeSpan TimeBeforeStartProcessing { get; set; }

        DataUpload DataUpload { get; set; }

        int GetStageMaxRetryAttempts(string stage);

        string GetProjectId();

        /// <summary>
        /// Returns a file, where the other per-item lookups return directories.
        /// </summary>
        IFileInfo GetScreenshotPath(QueueItem queueItem);

        IDirectoryInfo GetCapturedDirectory(QueueItem queueItem);

        IDirectoryInfo GetProcessingDirectory(QueueItem queueItem);

        IDirectoryInfo GetTempDirectory(QueueItem queueItem);

        IDirectoryInfo GetSkippedDirectory(QueueItem queueItem);

        IDirectoryInfo GetWorkingDirectory();

        /// <summary>
        /// Overload of GetCapturedDirectory(QueueItem) that takes no queue item.
        /// </summary>
        IDirectoryInfo GetCapturedDirectory();

        IDirectoryInfo GetReadyDirectory();

        IDirectoryInfo GetTelemetryDirectory();
    }
}
