/*
 * Uploads files from a files source to a dataset on a background thread, one run per StartUpload
 * call. DoUpload sets up encryption on first use, walks the source, schedules each file as a task
 * and waits for them all. StopUpload cancels the run and joins the thread. Each file goes through
 * UploadFile to UploadService, whose signed URLs come from a batched provider, and the results
 * update the shared context counters. Progress goes to the events listener, and after too many
 * failures the user callbacks decide whether to continue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using TaskMining.Common.Helpers;
using TaskMining.Portal.Client.TaskMining.Models.Dataset;
using UiPath.Portal.Client.AiFabric;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.TaskMining;
using UiPath.Portal.Client.TaskMining.Models;
using UiPath.TaskMining.Uploader.Core.Helpers;
using UiPath.TaskMining.Uploader.Core.Model;
using UiPath.TaskMining.Uploader.Core.Services;

namespace UiPath.TaskMining.Uploader.Core.UploadQueue;

public class UploadQueue
{
    /// <summary>
    /// Assigned after _uploadService, but the signed-URL lambda reads this field only when invoked,
    /// by which point it is set.
    /// </summary>
    private readonly ISignedUrlProvider _batchedSignedUrlProvider;

    private readonly IEventsListener _eventsListener;

    private readonly ILogger<UploadQueue> _logger;
    private readonly IUserInteractionCallbacks _userInteractionCallbacks;
    private readonly IFilesProcessingCallbacks _filesProcessingCallbacks;

    private readonly Configuration _configuration;

    private readonly IContext _context;

    private readonly UploadService _uploadService;

    /// <summary>
    /// Replaced on every StartUpload, so each run gets its own token, and StopUpload cancels the
    /// latest one.
    /// </summary>
    private CancellationTokenSource _cancel;

    /// <summary>
    /// Null until the first StartUpload and kept after the thread ends, which is why IsRunning also
    /// checks IsAlive.
    /// </summary>
    private Thread _uploadThread;

    private static readonly JsonSerializerSettings JsonSettings =
        new()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

    public UploadQueue(
        IContext context,
        Configuration configuration,
        IEventsListener eventsListener,
        IUserInteractionCallbacks userInteractionCallbacks,
        IFilesProcessingCallbacks filesProcessingCallbacks)
    {
        _context = context;
        _configuration = configuration;
        _eventsListener = eventsListener;
        _userInteractionCallbacks = userInteractionCallbacks;
        _filesProcessingCallbacks = filesProcessingCallbacks;

        var loggerFactory = configuration.LoggerFactory;
        _logger = loggerFactory.CreateLogger<UploadQueue>();

        // Every signed-URL request goes through RequestSignedUrlAsync, so API failures are logged
        // before being rethrown.
        _uploadService = new UploadService(
            _context,
            _configuration,
            blobPath => RequestSignedUrlAsync(_batchedSignedUrlProvider, blobPath),
            loggerFactory.CreateLogger<UploadService>());

        _batchedSignedUrlProvider = new BatchedSignedUrlProvider(
            context.AifClient.SignedUrl,
            context.Metadata.Dataset,
            loggerFactory.CreateLogger<BatchedSignedUrlProvider>());
    }

    public int UploadedFilesCount => _context.UploadedFilesCount;
    public int FailedFilesCount => _context.FailedFilesCount;

    public int? ManagedThreadId => _uploadThread?.ManagedThreadId;

    public bool IsRunning => _uploadThread != null && _uploadThread.IsAlive;

    /// <summary>
    /// Downloads the dataset's metadata file through a signed URL and compares its DatasetId with
    /// the configured dataset. Returns true only on a match, and false on a missing URL response,
    /// null or mismatching metadata, or an HTTP or API error. Other exceptions, such as JSON parse
    /// errors, propagate.
    /// </summary>
    public async Task<bool> CheckApiAccess()
    {
        try
        {
            var aifClient = _context.AifClient;

            var response = await aifClient.SignedUrl.GetSignedUrlForDownloadAsync("_dsmeta.json", _context.Metadata.Dataset);
            if (response == default)
                return false;

            var bytes = await aifClient.DatasetFiles.DownloadAsync(response.Data[0]);
            var dsMetadataContent = Encoding.UTF8.GetString(bytes);

            var remoteDatasetMeta = JsonConvert.DeserializeObject<DatasetMetadata>(dsMetadataContent, JsonSettings);

            var authorized = (remoteDatasetMeta != default) && remoteDatasetMeta.DatasetId == _context.Metadata.Dataset.Id;
            return authorized;
        }
        catch (HttpRequestException) // network is down
        {
            return false;
        }
        catch (ApiRequestException) // bad API key
        {
            return false;
        }
    }

    /// <summary>
    /// Throws if a previous run is still alive, otherwise starts a background thread with a fresh
    /// token. Context counters are not reset, so counts accumulate across runs.
    /// </summary>
    public void StartUpload()
    {
        if (IsRunning)
        {
            _logger.LogError("Parallel uploading, should not happen");
            throw new Exception("Parallel uploading, should not happen");
        }

        _cancel = new CancellationTokenSource();
        // Wait blocks this thread for the whole async run, and DoUpload catches its own
        // exceptions, so the thread normally ends without throwing.
        _uploadThread = new Thread(parameter => DoUpload(parameter).Wait()) {IsBackground = true};
        _uploadThread.Start(_cancel.Token);
    }

    /// <summary>
    /// Cancels the current run, waits for its thread, then reports not uploading, and each step is
    /// guarded so it may run before StartUpload. It must not be called from the upload thread, e.g.
    /// from a listener callback, because Join would wait on itself.
    /// </summary>
    public void StopUpload()
    {
        if (_cancel != default && !_cancel.IsCancellationRequested)
            _cancel.Cancel();

        if (_uploadThread != default && _uploadThread.IsAlive)
            _uploadThread.Join();

        ReportUploadStatusChanged(false);
    }

    private async Task DoUpload(object parameter)
    {
        var cancellation = (CancellationToken) parameter;

        _logger.LogInformation("Start uploading files");

        Exception exception = default;
        try
        {
            // Listeners see false during key setup, true once uploading begins, and false again
            // from the finally block.
            ReportUploadStatusChanged(false);
            var filesSource = _context.FilesSource;
            // Runs only for the concrete Context and only once, because later runs find Aes
            // already set. The dataset's encrypted key values are sent to the study public-key
            // endpoint, and the reply is passed to UseKey.
            if (_context is Context context && context.Aes == null)
            {
                await context.EnsureHasVersionAsync(_logger);
                var encryption = (await context.EnsureHasMetadataAsync(_logger)).Encryption;
                context.UseKey(encryption, await context.TaskMiningClient.Studies.GetPublicKeyAsync(context.Metadata.StudyId, new StudyPublicKeyRequest
                {
                    EncryptedKey = encryption.KeyEncrypted, SaltLength = encryption.KeySaltLength, Version = encryption.KeyVersion
                }));
            }

            var failedFiles = new ConcurrentQueue<string>();
            // The concurrency level is MaxParallelUploads when positive, else the processor count,
            // so the default -1 on an 8-core machine gives 8.
            var scheduler = new LimitedConcurrencyLevelTaskScheduler(_configuration.MaxParallelUploads > 0 ? _configuration.MaxParallelUploads : Environment.ProcessorCount);
            var factory = new TaskFactory(scheduler);
            var tasks = new HashSet<Task>();

            _context.PinUploadingStartTime();
            ReportUploadStatusChanged(true);

            await using var files = filesSource.GetAsyncEnumerator();
            while (await files.MoveNextAsync())
            {
                var filePath = files.Current;
                // Checked after MoveNextAsync, so on cancellation one more file may be pulled from
                // the source but is not uploaded.
                if (cancellation.IsCancellationRequested)
                    break;

                if (!(await (_filesProcessingCallbacks?.CheckFileShouldBeUploaded(filePath) ?? Task.FromResult(true))))
                    continue;

                // Read before each file is scheduled while in-flight tasks keep adding failures,
                // so the count can overshoot. With the default 6, the prompt comes once 7 failures
                // are counted. Retry zeroes the counter and uploads this file, while Cancel or
                // missing callbacks end the run without awaiting scheduled tasks.
                if (_context.FailedFilesCount > _configuration.FailedFilesThreshold)
                {
                    var choice = await (_userInteractionCallbacks?.AskForRetryUpload() ?? Task.FromResult(UserUploadRetryChoice.None));
                    switch (choice)
                    {
                        case UserUploadRetryChoice.None:
                        case UserUploadRetryChoice.Cancel:
                            _logger.LogInformation("Finished uploading files due to many file uploads failed.");
                            return;

                        case UserUploadRetryChoice.Retry:
                            _logger.LogInformation("Failed files counter was reset, continue uploading...");
                            _context.ResetFailedFilesCounter();
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }

                // StartNew with an async lambda yields a Task<Task>, and Unwrap gives the inner
                // task, so the set tracks the whole upload rather than its first await.
                Task uploadTask = factory.StartNew(async () =>
                    {
                        ReportFileUploadStatus(filePath, FileUploadStatus.Uploading, TransportFileResult.Unset(filePath));
                        var uploadResult = await UploadFile(filePath, cancellation);

                        if (uploadResult.Successful)
                        {
                            ReportFileUploadStatus(filePath, FileUploadStatus.Uploaded, TransportFileResult.Success(filePath));
                            ReportUploadProgress();
                        }
                        else
                        {
                            failedFiles.Enqueue(filePath);
                            ReportFileUploadStatus(filePath, FileUploadStatus.FirstChanceFail, uploadResult);
                        }
                    },
                    cancellation).Unwrap();
                tasks.Add(uploadTask);

                // Bounds outstanding tasks: with the default 250, adding the 251st waits for any
                // task to finish, then drops all completed ones before reading the next file.
                if (tasks.Count > _configuration.ScheduledUploadTasksCountLimit)
                {
                    await Task.WhenAny(tasks);
                    tasks.RemoveWhere(x => x.IsCompleted);
                }
            }

            await Task.WhenAll(tasks);
            _logger.LogInformation("Finished uploading files");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            _logger.LogInformation("Finished uploading files due to stop.");
        }
        catch (Exception ex)
        {
            exception = ex;
            _logger.LogError(ex, "Finished uploading files due to error.");
        }
        finally
        {
            // Runs on every exit, including the early return after a Cancel choice, so listeners
            // get final counts and a status carrying any error.
            ReportUploadProgress();
            ReportUploadStatusChanged(false, exception);
        }
    }

    /// <summary>
    /// A successful UploadService result increments the uploaded counter and a failed one
    /// increments the failed counter. Cancellation returns a Cancelled result and leaves both
    /// counters unchanged, and other exceptions propagate to the scheduled task.
    /// </summary>
    private async Task<TransportFileResult> UploadFile(string file, CancellationToken cancellation)
    {
        TransportFileResult uploadResult;
        try
        {
            uploadResult = await _uploadService.UploadAsync(file, cancellation);
            if (uploadResult.Successful)
            {
                _context.IncrementUploadedCount();
            }
            else
            {
                _context.IncrementFailedFiles();
            }

            return uploadResult;
        }
        catch (TaskCanceledException)
        {
            return TransportFileResult.Cancelled(file);
        }
        catch (OperationCanceledException)
        {
            return TransportFileResult.Cancelled(file);
        }
    }

    /// <summary>
    /// Logs API failures from the batched provider and rethrows them so UploadService sees the
    /// original exception.
    /// </summary>
    private async Task<SignedUrl> RequestSignedUrlAsync(ISignedUrlProvider signedUrlProvider, string blobPath)
    {
        try
        {
            return await signedUrlProvider.RequestSignedUrlAsync(blobPath);
        }
        catch (ApiRequestException ex)
        {
            _logger.LogApiException(ex, "Signed URL failed");
            throw;
        }
    }

    private void ReportUploadProgress()
    {
        // Counters are cast to uint for the listener, and Elapsed is measured from the pin taken
        // in DoUpload.
        _eventsListener.OnUploadingProgress((uint) _context.UploadedFilesCount, (uint) _context.FailedFilesCount, _context.Elapsed);
    }

    private void ReportUploadStatusChanged(bool isUploading, Exception exception = default)
    {
        _eventsListener.OnUploadingStatusChanged(isUploading, exception);
    }

    private void ReportFileUploadStatus(string file, FileUploadStatus status, TransportFileResult result)
    {
        _eventsListener.OnFileUploadStatusChanged(file, status, result);
    }

    /// <summary>
    /// A ref struct, so it lives only on the stack and each setter returns a copy; use it as one
    /// fluent chain ending in Build. Configure edits the Configuration object in place.
    /// </summary>
    public ref struct Builder
    {
        private Configuration _configuration;
        private IEventsListener _eventsListener;
        private IUserInteractionCallbacks _userInteractionCallbacks;
        private IFilesProcessingCallbacks _filesProcessingCallbacks;
        private IFilesSource _source;
        private UploadMetadata _metadata;
        private OrganizationPublicKey _publicKey;
        private IAifClient _aifClient;
        private ITaskMiningClient _taskMiningClient;

        /// <summary>
        /// Starts with default configuration and a no-op listener, while callbacks, source,
        /// metadata, key and clients stay null until set.
        /// </summary>
        public static Builder Create()
        {
            return new Builder
            {
                _configuration = new Configuration(),
                _eventsListener = NullEventsListener.Instance
            };
        }

        public Builder Configure(Action<Configuration> configuration)
        {
            configuration(_configuration);
            return this;
        }

        public Builder SetEventsListener(IEventsListener eventsListener)
        {
            _eventsListener = eventsListener;
            return this;
        }
        
        public Builder SetFilesProcessingCallbacks(IFilesProcessingCallbacks callbacks)
        {
            _filesProcessingCallbacks = callbacks;
            return this;
        }

        public Builder SetUserInteraction(IUserInteractionCallbacks callbacks)
        {
            _userInteractionCallbacks = callbacks;
            return this;
        }

        public Builder SetFilesSource(IFilesSource source)
        {
            _source = source;
            return this;
        }

        public Builder SetMetadata(UploadMetadata metadata)
        {
            _metadata = metadata;
            return this;
        }

        public Builder SetEncryptionKey(OrganizationPublicKey publicKey)
        {
            _publicKey = publicKey;
            return this;
        }

        public Builder UseAifClient(IAifClient aifClient)
        {
            _aifClient = aifClient;
            return this;
        }

        public Builder UseTaskMiningClient(ITaskMiningClient taskMiningClient)
        {
            _taskMiningClient = taskMiningClient;
            return this;
        }

        /// <summary>
        /// The UploadQueue constructor dereferences the AIF client and the metadata's dataset, so
        /// both must be set before Build.
        /// </summary>
        public UploadQueue Build()
        {
            return new UploadQueue
            (
                new Context(_source, _aifClient, _taskMiningClient, _metadata, _publicKey),
                _configuration,
                _eventsListener,
                _userInteractionCallbacks,
                _filesProcessingCallbacks
            );
        }
    }

    /// <summary>
    /// Default listener that ignores every event, letting the queue report without null checks.
    /// </summary>
    internal class NullEventsListener : IEventsListener
    {
        public static readonly NullEventsListener Instance = new();

        public void OnUploadingStatusChanged(bool isUploading, Exception exception)
        {
        }

        public void OnUploadingProgress(uint uploadedFilesCount, uint failedFilesCount, TimeSpan duration)
        {
        }

        public void OnFileUploadStatusChanged(string file, FileUploadStatus status, TransportFileResult result)
        {
        }
    }
}
