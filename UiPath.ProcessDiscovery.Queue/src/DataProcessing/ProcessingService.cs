/*
 * Runs one queue item through a fixed sequence: a pre-processing step that only succeeds, each
 * configured stage in settings order, and a final packing step. Any stage whose lowercase name is
 * already in the item's StagesDone is skipped, so a partly processed item resumes at its first
 * unfinished stage. A configured stage looks up its processor, retries it up to the configured
 * count, saves the output, and marks the stage done in queue storage and on the item. Packing zips
 * the newest file of each extension and moves the result to the ready area.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TaskMining.Common;
using TaskMining.Common.Extensions;
using UiPath.ProcessDiscovery.Queue.Exceptions;
using UiPath.ProcessDiscovery.Queue.Extensions;
using UiPath.ProcessDiscovery.Queue.Interfaces;
using UiPath.ProcessDiscovery.Queue.Interfaces.Enums;
using UiPath.ProcessDiscovery.Queue.Processors;
using UiPath.ProcessDiscovery.Queue.Settings;

namespace UiPath.ProcessDiscovery.Queue.DataProcessing
{
    public class ProcessingService : IProcessingService
    {
        private readonly IProcessorsProvider _processorsProvider;
        private readonly IQueueStorageProvider _queueStorageProvider;
        private readonly IDataStorageProvider _dataStorageProvider;
        private readonly IQueueSettings _settings;
        private readonly ILogger<ProcessingService> _logger;

        public ProcessingService(
            IProcessorsProvider processorsProvider,
            IQueueStorageProvider queueStorageProvider,
            IDataStorageProvider dataStorageProvider,
            IQueueSettings settings,
            ILogger<ProcessingService> logger)
        {
            _processorsProvider = processorsProvider;
            _queueStorageProvider = queueStorageProvider;
            _dataStorageProvider = dataStorageProvider;
            _settings = settings;
            _logger = logger;
        }

        public Result Initialize()
        {
            return Result.Success();
        }

        public async Task<Result> ProcessItemAsync(QueueItem item, CancellationToken cancellation)
        {
            var stageKeys = new[] { QueueConstants.ProcessingQueuePreProcessingStageKey }
                .Concat(_settings.Stages.Select(x => x.Name))
                .Concat(new[] { QueueConstants.ProcessingQueuePostProcessingStageKey });

            foreach (var stageKey in stageKeys)
            {
                // StagesDone holds lowercase names, so the match ignores case. Nothing in this
                // class records the pre- or post-processing keys, so those two steps run on every
                // call unless other code has added them.
                if (item.StagesDone.Contains(stageKey.ToLowerInvariant()))
                {
                    continue;
                }

                // Checked before each stage, so a cancelled token stops the item between stages
                // with an exception rather than a failure result.
                cancellation.ThrowIfCancellationRequested();

                var result = stageKey switch
                {
                    QueueConstants.ProcessingQueuePreProcessingStageKey => Result.Success(),
                    QueueConstants.ProcessingQueuePostProcessingStageKey => PackResults(item),
                    _ => await ProcessStageAsync(item, stageKey, cancellation)
                };

                // The first failure ends the item and no later stage runs; the returned failure
                // wraps the stage error and its exception in ProcessingFailedException.
                if (result.IsFailure)
                {
                    var error = $"Stage '{stageKey}' failed for screenshot '{item.Screenshot.ScreenshotId}'";
                    return Result.Failure(error, new ProcessingFailedException($"{error}: {result.Error}", result.Exception));
                }
            }

            return Result.Success();
        }

        /// <summary>
        /// The ref parameter is only read. Each configured stage's processor gets the same rate;
        /// pre- and post-processing have no processor.
        /// </summary>
        public void SetProcessorsCpuRate(ref double cpuRate)
        {
            foreach (var stage in _settings.Stages)
            {
                _processorsProvider.GetProcessor(stage.Name).SetCpuRate(cpuRate);
            }
        }

        private async Task<Result> ProcessStageAsync(QueueItem item, string stageKey, CancellationToken cancellation)
        {
            // One ProcessingContext serves every attempt and is disposed when the method returns.
            var processor = _processorsProvider.GetProcessor(stageKey);
            var maxRetryAttempts = _settings.GetStageMaxRetryAttempts(stageKey);

            using var context = new ProcessingContext(item, _settings);
            Result<ProcessingOutput> output;
            var attempt = 0;
            while (true)
            {
                // A processor that is not ready counts as a failed attempt and is retried like
                // one; the Process call is wrapped in Result.Try with a message that names the
                // processor.
                output = processor.CanProcess()
                    ? await Result.Try(() => processor.Process(context, cancellation), $"Processor '{processor.ProcessorName}' failed")
                    : Result.Failure<ProcessingOutput>($"Processor '{processor.ProcessorName}' is not ready to process");

                // Cancellation during an attempt throws here, so a cancelled output is neither
                // retried nor saved.
                cancellation.ThrowIfCancellationRequested();
                // With a maxRetryAttempts of 2, the post-increment compares 0, 1 and then 2
                // against the limit, so there are at most three attempts; the log line reads
                // attempt 1 of 3, then 2 of 3. A limit of 0 allows one attempt.
                if (output.IsSuccess || attempt++ >= maxRetryAttempts)
                {
                    break;
                }

                _logger.LogResultError($"Stage '{stageKey}' attempt {attempt} of {maxRetryAttempts + 1} failed for screenshot '{item.Screenshot.ScreenshotId}', retrying...", output);
                // The delay observes the token and throws if it fires while waiting.
                await Task.Delay(QueueConstants.WaitWhenFailedItemAtStageProcessingMs, cancellation);
            }

            // The output is saved first, then the stage is marked done in storage, and only after
            // both does the item record it; a failure at any step skips the steps after it.
            return output
                .Then(x => _dataStorageProvider.SaveResult(item, x))
                .Then(() => _queueStorageProvider.SetStageToDone(item.Screenshot, stageKey))
                .IfSuccess(() => item.StagesDone.Add(stageKey.ToLowerInvariant()));
        }

        private Result PackResults(QueueItem item)
        {
            // Packing, moving to ready and the optional removal of the original run in that order,
            // each only after the previous step succeeded; the packing block runs inside
            // Result.Try with a message naming the screenshot.
            return Result.Try(() =>
                {
                    var processingDirectory = _settings.GetProcessingDirectory(item);
                    processingDirectory.Create();
                    // Its name is filtered out of the files to pack, so a zip left by an earlier
                    // attempt is recreated instead of being packed into the new one.
                    var archive = processingDirectory.GetFile(item.GetFilename(".zip"));

                    // the newest file of each kind: a processed output replaces the captured file it was made from
                    var files = _settings.GetCapturedDirectory(item).EnumerateFiles()
                        .Concat(processingDirectory.EnumerateFiles())
                        .Where(x => !string.Equals(x.Name, archive.Name, StringComparison.OrdinalIgnoreCase))
                        .GroupBy(x => x.Extension.ToLowerInvariant())
                        .Select(x => x.OrderBy(file => file.LastWriteTimeUtc).Last())
                        .ToList();

                    // Each entry takes its file's name. Grouping by lowercase extension keeps one
                    // file per extension, so names never collide. For example, a captured shot.JPG
                    // from 10:00 and a processed shot.jpg from 10:05 both count as .jpg, and only
                    // the 10:05 file is packed.
                    using (var stream = archive.Create())
                    using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                    {
                        foreach (var file in files)
                        {
                            using var source = file.OpenRead();
                            using var target = zip.CreateEntry(file.Name).Open();
                            source.CopyTo(target);
                        }
                    }

                    // Refresh re-reads the file's attributes so Length gives the finished archive
                    // size, not the state cached before writing.
                    archive.Refresh();
                    // The packed archive size, not the original image size, is recorded as
                    // ScreenshotSize.
                    item.SetMetadata(KnownMetadata.ScreenshotSize, (ulong)archive.Length);
                    // The ready directory must exist before the next step moves the results into
                    // it.
                    _settings.GetReadyDirectory().Create();
                }, $"Failed to pack processing results of screenshot '{item.Screenshot.ScreenshotId}'")
                .Then(() => _dataStorageProvider.MoveProcessingResultsToReady(item))
                .Then(() => _settings.DeleteOriginalImage ? _dataStorageProvider.RemoveOriginalScreenshot(item) : Result.Success());
        }
    }
}
