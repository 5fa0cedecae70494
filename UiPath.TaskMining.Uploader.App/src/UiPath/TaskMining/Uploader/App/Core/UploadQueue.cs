/*
 * Uploads the files of an exported study to an AI Center dataset using three background threads
 * that Upload starts together. One thread fetches files and counts the ones still pending. One
 * uploads them through a bounded parallel scheduler. One polls the uploaded count and the elapsed
 * time. Each file is checked as a Task Mining zip, split into blobs, encrypted with the context's
 * AES key and sent to signed URLs, retrying up to a configured number of attempts. Files that fail
 * under the batched signed-URL provider get one more sequential pass with the plain provider. All
 * threads share one cancellation source, and the end of the upload reports a final Done progress,
 * mutes further reports and cancels the rest.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Net.Sockets;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.TaskMining.Uploader.App.Config;
using UiPath.TaskMining.Uploader.App.Core.Helpers;
using UiPath.TaskMining.Uploader.App.Core.Model;
using UiPath.TaskMining.Uploader.App.Core.Services;
using UiPath.TaskMining.Uploader.Core.Exceptions;
using UiPath.TaskMining.Uploader.Core.Helpers;
using UiPath.TaskMining.Uploader.Core.Services;
using Env = System.Environment;

namespace UiPath.TaskMining.Uploader.App.Core
{
    /// <summary>
    /// Implementation of the upload queue for uploading an exported study to the server, includes managing AI Center Dataset and its files.
    /// </summary>
    internal class UploadQueue
    {
        /// <summary>
        /// After each new task is added, a count above 250 makes the loop wait for one task to
        /// finish and then drop every completed task. At most 251 upload tasks are held at once.
        /// </summary>
        private const uint ScheduledUploadTasksCountLimit = 250;

        /// <summary>
        /// Used by BackgroundLifeCheck, which moves its time checkpoint once more than ten minutes
        /// have passed since the last one.
        /// </summary>
        private readonly TimeSpan AiCenterServicesLifeCheckTimeInterval = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Used by BackgroundLifeCheck, which moves its file checkpoint once more than 1000 files
        /// have been uploaded since the last one.
        /// </summary>
        private const uint AiCenterServicesLifeCheckFileCountInterval = 1000;

        // we should not allow exception messages to get to the user interface
        private const string GenericUploadQueueErrorMessage = "The upload of the files failed due to internal error";
        private const string ConnectivityIssuesErrorMessage = "The upload failed likely due to the connectivity error - app could not connect to the storage, please check your network connection and firewall settings.";

        private readonly ILoggerFactory _loggerFactory;
        private readonly IProgress<UploadProgress> _statusCb;
        private readonly IProgress<bool> _statusFetching;
        private readonly ILogger _logger;

        /// <summary>
        /// Each Upload call replaces all three threads. Upload refuses to start while the previous
        /// upload or fetch thread is still alive.
        /// </summary>
        private Thread _uploadThread;
        private Thread _fetchThread;
        private Thread _lifeCheckThread;

        /// <summary>
        /// The batched provider serves the main parallel pass, and the plain provider serves the
        /// final retry pass over failed files.
        /// </summary>
        private ISignedUrlProvider _batchedSignedUrlProvider;
        private ISignedUrlProvider _plainSignedUrlProvider;

        /// <summary>
        /// Replaced on every Upload and shared by all three threads. Both Cancel and the end of
        /// BackgroundUpload signal it.
        /// </summary>
        private CancellationTokenSource _cancel;
        /// <summary>
        /// Set by Cancel. When true, BackgroundUpload's finally block skips the final Done report
        /// and the cancellation, then clears the flag for the next run.
        /// </summary>
        private bool _appExit;

        private readonly uint _maxFileUploadAttempts;
        private readonly uint _failedFilesThreshold;
        private readonly int _maxParallelUploads;

        /// <summary>
        /// Set right after the final Done report, so later reports from the fetch thread or from
        /// upload tasks still running are dropped. Upload clears it.
        /// </summary>
        private bool _isStopped = false;
        /// <summary>
        /// Incremented atomically by upload tasks and reset to zero by the life-check thread when
        /// it starts. It feeds the file-count checkpoint.
        /// </summary>
        private long _uploadedCount = 0L;

        public UploadQueue(UploadingConfig config, ILoggerFactory loggerFactory, IProgress<UploadProgress> statusCb, IProgress<bool> statusFetching)
        {
            _loggerFactory = loggerFactory;
            _statusCb = statusCb;
            _statusFetching = statusFetching;
            _logger = loggerFactory.CreateLogger<UploadQueue>();
            _maxFileUploadAttempts = config.MaxFileUploadAttempts;
            _failedFilesThreshold = config.FailedFilesThreshold;
            _maxParallelUploads = config.MaxParallelUploads;
        }

        /// <summary>
        /// Upload exported study to the server
        /// </summary>
        /// <param name="context"></param>
        public void Upload(UploadQueueContext context)
        {
            // Cleared first so that progress reports flow again for the new run.
            _isStopped = false;
            // A previous run counts as active while its upload or fetch thread is alive. The
            // life-check thread is not part of this check.
            if ((_uploadThread != null && _uploadThread.IsAlive) || (_fetchThread != null && _fetchThread.IsAlive))
            {
                _logger.LogError("Parallel uploading, should not happen");
                throw new Exception($"Parallel uploading, should not happen");
            }

            // A fresh source is needed because the previous run's source may already be cancelled,
            // and a cancelled source cannot be reset.
            _cancel = new CancellationTokenSource();

            _uploadThread = new Thread(() => BackgroundUpload(context, _cancel.Token))
            {
                IsBackground = true
            };
            _fetchThread = new Thread(() => BackgroundFetch(context, _cancel.Token))
            {
                IsBackground = true
            };

            _lifeCheckThread = new Thread(() => BackgroundLifeCheck(context, _cancel.Token))
            {
                IsBackground = true
            };

            // Created before the threads start, because the upload tasks read these fields.
            _batchedSignedUrlProvider = new BatchedSignedUrlProvider(context.AifClient.SignedUrl, context.Dataset, _loggerFactory.CreateLogger<BatchedSignedUrlProvider>());
            _plainSignedUrlProvider = new PlainSignedUrlProvider(context.AifClient.SignedUrl, context.Dataset, _loggerFactory.CreateLogger<PlainSignedUrlProvider>());

            _uploadThread.Start();
            _fetchThread.Start();
            _lifeCheckThread.Start();
        }

        /// <summary>
        /// Signal cancellation to the background upload
        /// </summary>
        public void Cancel(bool appExit)
        {
            // Stored before cancelling, so the upload thread's finally block, reached through this
            // cancellation, knows whether to skip the final report. The null check covers Cancel
            // being called before any Upload.
            _appExit = appExit;
            _cancel?.Cancel();
        }

        /// <summary>
        /// Counts the already-fetched files that are still pending and publishes the study total.
        /// It then awaits further files from the source until it returns null, raising the total
        /// and reporting progress for each one that is not yet uploaded. The fetching status is
        /// reported false at the start, true when the first further file arrives, and false at the
        /// end.
        /// </summary>
        private async void BackgroundFetch(UploadQueueContext context, CancellationToken cancellation)
        {
            _logger.LogInformation("Start fetching extra files");

            Exception exception = null;
            try
            {
                _statusFetching.Report(false);

                var sourceFiles = context.FilesSource.FetchedFiles;
                var sourceFilesCount = sourceFiles.Count;
                var queueCount = 0;

                for (int i = 0; i < sourceFilesCount; i++)
                {
                    if (!context.IsFileUploaded(sourceFiles[i]))
                        queueCount++;
                }

                // For example, 100 files in the folder of which 30 are uploaded logs 70 to upload
                // and 30 already uploaded.
                _logger.LogInformation($"Upload: in-folder: {sourceFilesCount}, in-blob-store: {context.Uploaded.Count}, to-upload: {queueCount}, already uploaded: {sourceFilesCount - queueCount}");

                // The total is the pending files plus the existing ones. For example, 70 pending
                // and 30 existing gives 100.
                context.SetFilesInStudy(queueCount + context.ExistingCount);

                bool status = false;
                string file;
                // A null file ends the loop. The token lets a pending fetch stop on cancellation.
                while ((file = await context.FilesSource.FetchNextFileAsync(cancellation)) != null)
                {
                    if (!status)
                    {
                        _statusFetching.Report(true);
                        status = true;
                    }
                    // Files that are already uploaded are not added to the pending total.
                    if (context.IsFileUploaded(file)) continue;
                    queueCount++;

                    context.SetFilesInStudy(queueCount + context.ExistingCount);

                    ReportUploadProgress(new UploadProgress
                    {
                        Uploaded = context.UploadedCount,
                        Duration = context.Duration,
                        Total = context.FilesInStudy,
                        Existing = context.ExistingCount,
                    });
                }
            }
            catch (IOException exc)
            {
                // Both handlers wrap the error in an UploadQueueException with the generic
                // message, and the finally block logs it.
                exception = HandleUploadQueueException(exc);
            }
            catch (Exception exc)
            {
                exception = HandleUploadQueueException(exc);
            }
            finally
            {
                if (exception != null)
                    _logger.LogError(exception, "Finished fetching files due to error.");
                else
                    _logger.LogInformation("Finished fetching files.");
                // Reported in every case, so the fetching indicator is cleared after success or
                // failure.
                _statusFetching.Report(false);
            }
        }

        /// <summary>
        /// Polls every five seconds until cancelled. It moves a file-count checkpoint once more
        /// than 1000 uploads have accumulated since the last one; otherwise it moves a time
        /// checkpoint once more than ten minutes have passed.
        /// </summary>
        private async void BackgroundLifeCheck(UploadQueueContext context, CancellationToken cancellation)
        {
            _logger.LogInformation("Start tracking Task Mining and AI Center services availability");

            try
            {
                // The counter restarts for each run, so checkpoints are measured from this run's
                // uploads only.
                Interlocked.Exchange(ref _uploadedCount, 0L);

                long latestFileCountCheck = 0;
                DateTime latestTimeCheck = DateTime.UtcNow;

                while (!cancellation.IsCancellationRequested)
                {
                    // For example, with the checkpoint at 0, a count of 1001 moves it to 1001,
                    // while a count of 1000 leaves it in place.
                    if (_uploadedCount - latestFileCountCheck > AiCenterServicesLifeCheckFileCountInterval)
                    {
                        latestFileCountCheck = _uploadedCount;
                    }
                    else if (DateTime.UtcNow - latestTimeCheck > AiCenterServicesLifeCheckTimeInterval)
                    {
                        latestTimeCheck = DateTime.UtcNow;
                    }

                    // A cancellation during the delay throws, so the loop can end through the
                    // catch below instead of through the loop condition.
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellation);
                }
            }
            catch (Exception exc)
            {
                var exception = HandleUploadQueueException(exc);
                _logger.LogError(exception, "Finished AI Center services life check due to error.");
            }
        }

        /// <summary>
        /// Returns true only when the project and then the dataset can both be fetched and their
        /// ids match those stored in the context. The dataset is queried only after the project
        /// succeeds. API request failures are logged and count as unavailable.
        /// </summary>
        private async ValueTask<bool> EnsureAiCenterServicesAvailable(UploadQueueContext context, CancellationToken cancellation)
        {
            var projectId = context.AifProject.Id;
            var datasetId = context.Dataset.Id;
            if (await TryGetProjectById())
            {
                if (await TryGetDatasetById())
                {
                    return true;
                }

                _logger.LogError($"Failed to fetch AI Center dataset '{context.Dataset.Name} ({context.Dataset.Id})', possible it was removed");
            }
            else
            {
                _logger.LogError($"Failed to fetch AI Center project '{context.AifProject.Name} ({context.AifProject.Id})', possible it was removed");
            }

            _logger.LogError("AI Center services check failed.");

            return false;

            async ValueTask<bool> TryGetProjectById()
            {
                try
                {
                    var project = await context.AifClient.Projects.GetAsync(projectId);

                    if (project != null)
                    {
                        // The ids are compared as parsed GUIDs, so differences in case or format
                        // do not matter. An id that fails to parse gives false.
                        return Guid.TryParse(project.Id, out var left) && Guid.TryParse(projectId, out var right) && right == left;
                    }

                    return false;
                }
                catch (UiPath.Portal.Client.Core.ApiRequestException exc)
                {
                    _logger.LogError(exc, "Failed to execute AI Center API GetProjectById request.");

                    return false;
                }
            }

            async ValueTask<bool> TryGetDatasetById()
            {
                try
                {
                    // The dataset id is sent as a string, and the returned id is compared with the
                    // context's value.
                    var dataset = await context.AifClient.Datasets.GetAsync(datasetId.ToString(), projectId);

                    return dataset != null && datasetId == dataset.Id;
                }
                catch (UiPath.Portal.Client.Core.ApiRequestException exc)
                {
                    _logger.LogError(exc, "Failed to execute AI Center API GetDatasetById request");

                    return false;
                }
            }
        }

        /// <summary>
        /// Streams file names from the source, skips uploaded ones and schedules each upload on a
        /// scheduler with limited concurrency while bounding the number of pending tasks. After all
        /// tasks finish, it retries the failed files one by one with the plain URL provider. The
        /// finally block reports Done, carrying any wrapped error, unless the app is exiting.
        /// </summary>
        private async void BackgroundUpload(UploadQueueContext context, CancellationToken cancellation)
        {
            _logger.LogInformation("Start uploading files");

            UploadQueueException exception = null;
            try
            {
                try
                {
                    IDirectorySource source = context.FilesSource;
                    context.UploadStarted = DateTime.Now;

                    // A concurrent queue is used because upload tasks enqueue into it from
                    // scheduler threads.
                    var failedFiles = new ConcurrentQueue<string>();

                    // A setting of zero or less falls back to the processor count. For example, 0
                    // on an eight-core machine allows eight concurrent uploads.
                    var parallelTaskScheduler = new LimitedConcurrencyLevelTaskScheduler(_maxParallelUploads > 0 ? _maxParallelUploads : Env.ProcessorCount);
                    var taskFactory = new TaskFactory(parallelTaskScheduler);

                    var tasks = new HashSet<Task>();

                    await foreach (string file in source)
                    {
                        // Cancellation stops new scheduling only. Tasks already scheduled are
                        // still awaited below.
                        if (cancellation.IsCancellationRequested)
                        {
                            break;
                        }

                        // Checked before each file. For example, with a threshold of 10, the
                        // eleventh failure opens the dialog. Retry resets the counter and the loop
                        // carries on; Dismiss ends the run with an error.
                        if (context.FailedFiles > _failedFilesThreshold)
                        {
                            if (AskForRetryUploadOnUiThread(context))
                            {
                                context.ResetFailedFilesCounter();
                            }
                            else
                            {
                                _logger.LogError("Terminated upload due to many file uploads failed");
                                exception = HandleUploadQueueException(new Exception("Terminated upload due to many file uploads failed"));
                                // Returning passes through the finally block, which reports Done
                                // with this exception.
                                return;
                            }
                        }
                        
                        if (context.IsFileUploaded(file))
                        {
                            continue;
                        }

                        // StartNew with an async lambda yields a task of a task. Unwrap gives a
                        // task that completes when the upload itself finishes, so the bound and
                        // WhenAll track real completion.
                        var task = taskFactory.StartNew(async () =>
                        {
                            bool success = await UploadFile(file, context, _batchedSignedUrlProvider, cancellation);
                            // Once cancelled, the result is neither counted nor queued for retry.
                            if (cancellation.IsCancellationRequested)
                                return;
                            if (success)
                            {
                                Interlocked.Increment(ref _uploadedCount);
                            }
                            else
                            {
                                // Failed files wait for the sequential retry pass after all
                                // parallel tasks finish.
                                failedFiles.Enqueue(file);
                            }
                        }, cancellation).Unwrap();

                        tasks.Add(task);

                        if (tasks.Count > ScheduledUploadTasksCountLimit)
                        {
                            // The outer await yields the finished task, and awaiting that task
                            // rethrows its exception, if any, into the handlers below.
                            await await Task.WhenAny(tasks);
                            tasks.RemoveWhere(x => x.IsCompleted);
                        }
                    }

                    await Task.WhenAll(tasks);

                    // making sure all tasks are finished (include not completed though!)

                    foreach (var task in tasks)
                    {
                        await task;
                    }

                    // The retry pass runs sequentially with the plain provider, and files that
                    // fail here are not queued again.
                    foreach (string file in failedFiles)
                    {
                        if (cancellation.IsCancellationRequested)
                        {
                            return;
                        }

                        if (context.IsFileUploaded(file))
                        {
                            // if it's after upload success
                            continue;
                        }
                        // The result is not needed here, because UploadFile already updates the
                        // uploaded and failed counters.
                        await UploadFile(file, context, _plainSignedUrlProvider, cancellation);
                    }

                    _logger.LogInformation("Finished uploading files");
                }
                catch (AggregateException exc)
                {
                    // All three handlers wrap the error with the generic message and differ only
                    // in the log text.
                    exception = HandleUploadQueueException(exc);
                    _logger.LogError(exception, "Finished uploading files due to error.");
                }
                catch (System.IO.IOException exc)
                {
                    exception = HandleUploadQueueException(exc);
                    _logger.LogError(exception, "Finished uploading files due to IO error. (Possible disconnected from NSF)");
                }
                catch (Exception exc)
                {
                    exception = HandleUploadQueueException(exc);
                    _logger.LogError(exception, "Finished uploading files due to error.");
                }
            }
            finally
            {
                // On app exit no final report or cancellation is sent. The flag is cleared either
                // way so it does not carry over to the next run.
                if (!_appExit)
                {
                    ReportUploadProgress(new UploadProgress
                    {
                        Uploaded = context.UploadedCount,
                        Duration = context.Duration,
                        Total = context.FilesInStudy,
                        Existing = context.ExistingCount,
                        Done = true,
                        Exception = exception
                    });
                    // Muting reports after the Done report keeps late updates from the fetch
                    // thread from following it. The cancellation then stops the fetch and
                    // life-check threads.
                    _isStopped = true;
                    _cancel?.Cancel();
                }
                _appExit = false;
            }
        }

        /// <summary>
        /// Kept out of BackgroundUpload, so that the upload loop also loads where WPF cannot (the tests, under Mono).
        /// </summary>
        private bool AskForRetryUploadOnUiThread(UploadQueueContext context)
        {
            // Dispatcher.Invoke blocks the upload thread until the user answers, because the
            // dialog has to run on the UI thread.
            return App.Current.Dispatcher.Invoke(() => AskForRetryUpload(context));
        }

        /// <summary>
        /// Returns true only when Retry is clicked. Dismiss is the default button, and it,
        /// cancelling the dialog or closing it any other way all give false.
        /// </summary>
        private bool AskForRetryUpload(UploadQueueContext context)
        {
            var dialog = new TaskDialog()
            {
                Caption = "Upload Failed",
                Text = $"Upload has failed for too many files({context.FailedFiles}). Please check your internet connection and try uploading the study again.",
                Icon = TaskDialogStandardIcon.Error,
                StartupLocation = TaskDialogStartupLocation.CenterOwner,
                Cancelable = true
            };

            var button = new TaskDialogButton("Retry", "Retry");
            button.Click += (object sender, EventArgs args) =>
            {
                dialog.Close(TaskDialogResult.Yes);
            };
            dialog.Controls.Add(button);

            var cancelButton = new TaskDialogButton("Dismiss", "Cancel") { Default = true };
            cancelButton.Click += (object sender, EventArgs args) =>
            {
                dialog.Close(TaskDialogResult.Cancel);
            };
            dialog.Controls.Add(cancelButton);

            return dialog.Show() == TaskDialogResult.Yes;
        }

        /// <summary>
        /// Wraps UploadBlob and updates the context. A success increments the uploaded count and
        /// reports progress. A failure increments the failed-file count unless the run was
        /// cancelled. Cancellation exceptions are swallowed and give false, while other exceptions
        /// propagate to the caller's await.
        /// </summary>
        private async Task<bool> UploadFile(string file, UploadQueueContext context, ISignedUrlProvider signedUrlProvider, CancellationToken cancellation)
        {
            try
            {
                var success = await UploadBlob(file, context, signedUrlProvider, cancellation);
                if (!success)
                    _logger.LogWarning($"File '{file}' was skipped, error details should be included above...");

                // After cancellation even a successful upload returns false and is not counted.
                if (cancellation.IsCancellationRequested)
                    return false;

                if (success)
                {
                    context.IncrementUploadedCount();
                    ReportUploadProgress(new UploadProgress
                    {
                        Uploaded = context.UploadedCount,
                        Duration = context.Duration,
                        Total = context.FilesInStudy,
                        Existing = context.ExistingCount,
                    });
                    return true;
                }

                context.IncrementFailedFiles();
            }
            catch (TaskCanceledException)
            {
                // ignore
            }
            catch (OperationCanceledException)
            {
                // ignore
            }

            return false;
        }

        /// <summary>
        /// Only the generic message is exposed to the interface, and the original error is kept as
        /// the inner exception for logging.
        /// </summary>
        private static UploadQueueException HandleUploadQueueException(Exception exception)
        {
            return new UploadQueueException(GenericUploadQueueErrorMessage, exception);
        }

        /// <summary>
        /// Opens and validates the file, resolves a blob path for each splittable entry and starts
        /// all signed-URL requests at once. It then splits the zip into parts and closes the
        /// source. Each attempt encrypts and uploads every part, and the whole file is retried
        /// until the configured attempt count is used up.
        /// </summary>
        private async Task<bool> UploadBlob(string file, UploadQueueContext context, ISignedUrlProvider signedUrlProvider, CancellationToken cancellation)
        {
            var stopwatch = new Stopwatch();
            string fileName = Path.GetFileName(file);
            // A null stream means the network copy timed out or was cancelled. The exception
            // thrown below is not caught by UploadFile.
            Stream fileStream = await OpenFile(file, cancellation).ConfigureAwait(false);
            if (fileStream == null)
            {
                throw new Exception($"Failed to get access file '{fileName}', possible problems with NSF connection");
            }

            if (!TMZipFileHelper.CheckIsValidFile(file, fileStream))
            {
                _logger.LogError($"Failed to upload file '{fileName}', given file contents corrupted or file is not valid Task Mining processing results container.");
                fileStream.Dispose();

                return false;
            }

            // Rewinds after validation has read the stream.
            fileStream.Seek(0, SeekOrigin.Begin);
            // Each entry maps its blob name to a dataset path, and entries whose path resolves to
            // null are logged and left out of the map.
            var blobPaths = TMZipFileHelper.LookupSplittableContent(file, fileStream)
                .Select(x => (Blob: x.Blob, BlobPath: ResolveBlobPath(file, x.Blob, x.IsImage, context)))
                .Where(x => {
                    var isNull = x.BlobPath == null;
                    if (isNull)
                    {
                        _logger.LogError($"Failed to construct projected file for blob '{x}', likely the zip is corrupted, will be skipped.");
                    }
                    return !isNull;
                })
                .ToDictionary(x => x.Blob, x => x.BlobPath);
            // The requests start here and are not awaited, so they run while the file is being
            // split.
            var urls = blobPaths.ToDictionary(x => x.Key, x => RequestSignedUrlAsync(signedUrlProvider, x.Value));

            // Rewinds again, because the content lookup consumed the stream.
            fileStream.Seek(0, SeekOrigin.Begin);

            IReadOnlyCollection<(string File, Stream Content)> tmFileContents;
            try
            {
                // validated in a previous step, should not fail again
                tmFileContents = await TMZipFileHelper.TrySplitFileContentAsync(file, fileStream).ConfigureAwait(false);
            }
            catch (Exception exc)
            {
                _logger.LogInformation(exc,
                    $"Error, while preparing the file '{file}' for upload: " +
                    $"zip file is likely corrupted, or does not match the expectation, message: {exc.Message}");
                fileStream.Dispose();

                return false;
            }

            // The split parts are held in tmFileContents, so the source stream is no longer
            // needed.
            fileStream.Dispose();

            // The counter starts at 1 for the first try. With a maximum of 3, failures on tries 1
            // and 2 move it to 2 and 3, which are retried; a third failure moves it to 4 and stops
            // the loop.
            int attemptsCounter = 1;
            while (true)
            {
                try
                {
                    if (cancellation.IsCancellationRequested)
                        return false;

                    stopwatch.Restart();
                    // Each attempt sends every part again, including parts that went through in an
                    // earlier attempt.
                    foreach (var (blobName, contentStream) in tmFileContents)
                    {
                        byte[] content = await EncryptionHelper.EncryptAsync(contentStream, context.Aes, cancellation);
                        // Awaiting a faulted task would only rethrow its old error, so the URL is
                        // requested again.
                        if (urls[blobName].IsFaulted)
                        {
                            // a failed request is asked again, not awaited again
                            urls[blobName] = RequestSignedUrlAsync(signedUrlProvider, blobPaths[blobName]);
                        }

                        SignedUrl signedUrl = await urls[blobName];
                        await context.AifClient.DatasetFiles.UploadAsync(signedUrl, content);
                    }

                    stopwatch.Stop();
                    _logger.LogInformation($"Finished to upload file '{fileName}', time - {stopwatch.Elapsed:g}.");
                    return true;
                }
                catch (SocketException exc)
                {
                    // Both handlers only log; control falls through to the attempt counter.
                    _logger.LogError(exc, $"Failed to upload file '{fileName}', looks like a connectivity problem.");
                }
                catch (Exception exc)
                {
                    _logger.LogError(exc, $"Failed to upload file '{fileName}'.");
                }

                attemptsCounter++;

                if (attemptsCounter <= _maxFileUploadAttempts)
                {
                    _logger.LogInformation($"Retrying ({attemptsCounter}/{_maxFileUploadAttempts}) to upload file '{fileName}'...");
                }
                else
                {
                    break;
                }
            }

            _logger.LogInformation($"Something wrong with file '{fileName}', no way to upload it after multiple attempts.");

            return false;
        }

        /// <summary>
        /// Logs the status code, request URI and response body of a failed API call, then rethrows
        /// so the task faults and the upload loop can request the URL again.
        /// </summary>
        private async Task<SignedUrl> RequestSignedUrlAsync(ISignedUrlProvider signedUrlProvider, string blobPath)
        {
            try
            {
                return await signedUrlProvider.RequestSignedUrlAsync(blobPath);
            }
            catch (UiPath.Portal.Client.Core.ApiRequestException exc)
            {
                _logger.LogError(exc, $"Signed URL failed. Status code: {exc.Response.StatusCode}. Sent: {exc.Response.RequestMessage?.RequestUri} Received: {exc.Response.ContentString}");
                throw;
            }
        }

        /// <summary>
        /// Reports are dropped once the run has been marked stopped.
        /// </summary>
        private void ReportUploadProgress(UploadProgress progress)
        {
            if (!_isStopped)
                _statusCb.Report(progress);
        }

        /// <summary>
        /// Files outside the queue data map by blob name. Queue data files map by their queued
        /// action and by whether the part is an image.
        /// </summary>
        private string ResolveBlobPath(string filePath, string blobname, bool isImage, UploadQueueContext context)
        {
            if (!context.IsQueueDataFile(filePath))
            {
                return AiFabricFilePathHelper.GetAiFabricFilePath(blobname);
            }

            return AiFabricFilePathHelper.GetAiFabricFilePathForQueueReadyFile(context.GetActionForQueueFile(filePath), isImage);
        }

        /// <summary>
        /// Local or relative paths are opened directly. Paths starting with a double backslash are
        /// copied whole into memory, and null is returned if the copy has not finished within two
        /// minutes.
        /// </summary>
        private async Task<Stream> OpenFile(string filePath, CancellationToken cancellation)
        {
            var fileInfo = new FileInfo(filePath);

            // we also should try copying file to memory in case of NSF - to make it not depend on connection!
            if (!Path.IsPathRooted(filePath) || !filePath.StartsWith(@"\\"))
            {
                return fileInfo.OpenRead();
            }

            var timeoutTask = Task.Delay(TimeSpan.FromMinutes(2), cancellation);
            var fileOpenTask = Task.Run<Stream>(async () => {
                using (var fs = fileInfo.OpenRead())
                {
                    // The buffer is pre-sized to the file's length, so the stream no longer
                    // depends on the network share once copied.
                    var localCopyStream = new MemoryStream(new byte[fileInfo.Length], writable: true);
                    await fs.CopyToAsync(localCopyStream, 81920, cancellation);
                    localCopyStream.Seek(0, SeekOrigin.Begin);
                    return localCopyStream;
                }
            }, cancellation);

            // A cancelled delay also completes first, so cancellation returns null in the same way
            // as a timeout. The copy task is then left unawaited.
            bool timedOut = await Task.WhenAny(timeoutTask, fileOpenTask) == timeoutTask;

            return timedOut ? null : await fileOpenTask;
        }
    }
}
