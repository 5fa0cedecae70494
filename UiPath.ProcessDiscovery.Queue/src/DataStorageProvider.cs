/*
 * Manages the on-disk folders that hold each queue item's data as it moves through its stages:
 * captured, processing, temp, skipped, and a ready folder shared by all items. SaveResult writes
 * an item's output files into its processing folder and copies the output metadata onto the item.
 * MoveProcessingResultsToReady then moves the item's zip into the ready folder, where
 * GetProcessingResults finds it and RemoveProcessingResults deletes it. RemoveStagesData and
 * MoveActionDataToSkippedFolder clear the per-item stage folders, and
 * SyncMetadataLogFolderWithArchiving copies telemetry logs to a network archive. Initialize and
 * Start do no setup work, so calls need no particular order.
 */
using System;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TaskMining.Common;
using TaskMining.Common.Extensions;
using UiPath.ProcessDiscovery.Queue.Extensions;
using UiPath.ProcessDiscovery.Queue.Interfaces;
using UiPath.ProcessDiscovery.Queue.Interfaces.Attributes;
using UiPath.ProcessDiscovery.Queue.Interfaces.Enums;
using UiPath.ProcessDiscovery.Queue.Settings;

namespace UiPath.ProcessDiscovery.Queue
{
    public class DataStorageProvider : IDataStorageProvider, IQueueService
    {
        private readonly IQueueSettings _settings;
        private readonly ILogger<DataStorageProvider> _logger;

        public DataStorageProvider(IQueueSettings settings, ILogger<DataStorageProvider> logger)
        {
            _settings = settings;
            _logger = logger;
        }

        public Result Initialize()
        {
            return Result.Success();
        }

        public Task<Result> Start()
        {
            return Result.Success();
        }

        /// <summary>
        /// Deletes each stage folder and its contents, skipping any that is missing, so a repeated
        /// call still succeeds; the item's zip in the ready folder and its skipped folder are left
        /// alone.
        /// </summary>
        public Result RemoveStagesData(QueueItem queueItem)
        {
            return Result.Try(() =>
            {
                var captured = _settings.GetCapturedDirectory(queueItem);
                if (captured.Exists)
                    captured.Delete(true);

                var processing = _settings.GetProcessingDirectory(queueItem);
                if (processing.Exists)
                    processing.Delete(true);

                var tmp = _settings.GetTempDirectory(queueItem);
                if (tmp.Exists)
                    tmp.Delete(true);
            });
        }

        public Result RemoveProcessingResults(QueueItem queueItem)
        {
            return Result.Try(() =>
            {
                // The archive is named from the item with a ".zip" extension; if it is absent the
                // result is a failure that carries the path, unlike RemoveOriginalScreenshot,
                // which ignores a missing file.
                var archive = _settings.GetReadyDirectory().GetFile(queueItem.GetFilename(".zip"));
                if (!archive.Exists)
                {
                    return Result.Failure($"No zip file found at '{archive.FullName}'");
                }

                archive.Delete();
                return Result.Success();
            }, "Failed to remove processing results files");
        }

        public Result MoveActionDataToSkippedFolder(QueueItem queueItem)
        {
            return Result.Try(() =>
            {
                // The skipped folder is wiped and recreated first, so afterwards it holds only the
                // files moved from this item's captured and processing folders.
                var skippedDir = _settings.GetSkippedDirectory(queueItem);
                if (skippedDir.Exists)
                    skippedDir.Delete(true);

                skippedDir.Create();

                var capturedDir = _settings.GetCapturedDirectory(queueItem);
                if (capturedDir.Exists)
                {
                    // Only top-level files are moved, flattened by name; subfolders are deleted
                    // with their parent. The move does not overwrite, so a processing file with
                    // the same name as a captured file already moved would make MoveTo throw.
                    foreach (var file in capturedDir.EnumerateFiles())
                        file.MoveTo(skippedDir.GetFile(file.Name).FullName);

                    capturedDir.Delete(true);
                }

                var processingDir = _settings.GetProcessingDirectory(queueItem);
                if (processingDir.Exists)
                {
                    foreach (var file in processingDir.EnumerateFiles())
                        file.MoveTo(skippedDir.GetFile(file.Name).FullName);

                    processingDir.Delete(true);
                }

                // Temp data is discarded rather than kept with the skipped files.
                var tempDir = _settings.GetTempDirectory(queueItem);
                if (tempDir.Exists)
                    tempDir.Delete(true);
            });
        }

        public Result SaveResult(QueueItem queueItem, ProcessingOutput result)
        {
            return Result.Try(() =>
            {
                var directory = _settings.GetProcessingDirectory(queueItem);
                directory.Create();

                foreach (var file in result.Files)
                {
                    // Each key's AssociatedExtensionAttribute gives the file's extension. For
                    // example, a key mapped to ".zip" produces the archive that
                    // MoveProcessingResultsToReady later looks for.
                    var extension = file.Key.GetAttribute<AssociatedExtensionAttribute>().Extension;

                    var path = directory.GetFile(queueItem.GetFilename(extension));
                    // path.Create() replaces any existing file of that name, so saving an item
                    // again overwrites its earlier output.
                    using (var stream = file.Value.GetStream())
                    using (var target = path.Create())
                    {
                        stream.CopyTo(target);
                    }
                }

                // Metadata is copied only after every file is written, so a failed write leaves
                // the item's metadata unchanged.
                foreach (var kv in result.Metadata)
                {
                    queueItem.SetMetadata(kv.Key, kv.Value);
                }
            });
        }

        public Result RemoveOriginalScreenshot(QueueItem queueItem)
        {
            return Result.Try(() =>
            {
                var target = _settings.GetCapturedDirectory(queueItem).GetFile(queueItem.GetFilename(".jpg"));
                if (target.Exists)
                    target.Delete();
            });
        }

        public Result MoveProcessingResultsToReady(QueueItem queueItem)
        {
            return Result.Try(() =>
            {
                var archive = _settings.GetProcessingDirectory(queueItem).GetFile(queueItem.GetFilename(".zip"));
                if (!archive.Exists)
                {
                    return Result.Failure($"No archive file found at: '{archive.FullName}'");
                }

                // The ready folder is shared rather than per item, so a leftover file with the
                // same name is deleted first, because MoveTo would not overwrite it.
                var target = _settings.GetReadyDirectory().GetFile(archive.Name);
                if (target.Exists)
                    target.Delete();

                archive.MoveTo(target.FullName);

                return Result.Success();
            });
        }

        public Maybe<IFileInfo> GetProcessingResults(QueueItem queueItem)
        {
            var file = _settings.GetReadyDirectory().GetFile(queueItem.GetFilename(".zip"));
            // Passes null when the archive is not in the ready folder.
            return Maybe<IFileInfo>.FromValue(file.Exists ? file : null);
        }

        public Result SyncMetadataLogFolderWithArchiving()
        {
            // Only a network shared folder upload whose archiving folder exists for this project
            // and user triggers the sync; "?.Exists ?? false" treats a null folder as missing. Any
            // other configuration returns success without doing anything.
            return _settings.DataUpload switch
            {
                NetworkSharedFolderDataUpload nsfConfiguration
                    when nsfConfiguration.GetArchivingDirectory(_settings.ProjectId, _settings.UserId)?.Exists ?? false => Result.Try(() =>
                {
                    var currentTelemetryFolder = _settings.GetTelemetryDirectory();
                    var archivingTelemetryFolder = nsfConfiguration.GetArchivingTelemetryDirectory(_settings.ProjectId, _settings.UserId);

                    archivingTelemetryFolder.Create();
                    // Selects every queue metadata log, plus recorder metadata logs whose name
                    // starts with the project id, so recorder logs from other projects are
                    // skipped. Extensions are compared without regard to case.
                    var telemetryFiles = currentTelemetryFolder.GetFiles().Where(f =>
                        string.Equals(
                            f.Extension,
                            QueueConstants.QueueMetadataLogExtension,
                            StringComparison.InvariantCultureIgnoreCase)
                        || (string.Equals(
                                f.Extension,
                                QueueConstants.RecorderMetadataLogExtension,
                                StringComparison.InvariantCultureIgnoreCase) &&
                            f.Name.StartsWith(_settings.GetProjectId())
                        ));

                    foreach (var telemetry in telemetryFiles)
                    {
                        var archivingTelemetryFile = archivingTelemetryFolder.GetFile(telemetry.Name);
                        // Files already in the archive are not copied again, so later growth of a
                        // local log is never re-synced.
                        if (!archivingTelemetryFile.Exists)
                        {
                            telemetry.CopyTo(archivingTelemetryFile.FullName);
                            _logger.LogInformation(
                                $"Copy {telemetry.Name} metadata log file to archiving folder"
                            );
                        }
                    }
                }, error: "Couldn't sync metadata logs"),
                _ => Result.Success()
            };
        }
    }
}
