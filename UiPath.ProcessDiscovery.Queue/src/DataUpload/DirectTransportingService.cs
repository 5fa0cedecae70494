/*
 * Uploads captured-action zip items to a remote dataset in encrypted, batched form.
 * ScheduleItemTransport hands items to a queue through a one-slot semaphore. Start then runs a
 * long-lived background task: StartUploading retries until it has the dataset, the project and the
 * AES key, and DoTransportingLoop then groups queued items into batches bounded by time and size.
 * UploadBatch uploads each batch through TransportItemsBatch (encrypt, fetch signed PUT URLs,
 * parallel upload) and reports per-item results to the listener. Between attempts,
 * EnsureTransportingPossible probes the API and moves CurrentState through Suspended, Reconnecting
 * and Working. Initialize must run before Start, because the clients it creates are used
 * everywhere.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using UiPath.ProcessDiscovery.Data;
using UiPath.ProcessDiscovery.Queue.Communication.Status.Models;
using UiPath.ProcessDiscovery.Queue.Exceptions;
using Microsoft.Extensions.Logging;
using UiPath.Portal.Client.AiFabric;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.Core.Exceptions;
using UiPath.Portal.Client.TaskMining;
using UiPath.Portal.Client.TaskMining.Models;
using Project = UiPath.Portal.Client.TaskMining.Models.Project;
using UiPath.TaskMining.Data.Abstractions;
using UiPath.TaskMining.Uploader.Core;
using UiPath.TaskMining.Uploader.Core.Exceptions;
using UiPath.TaskMining.Uploader.Core.Extensions;
using UiPath.TaskMining.Uploader.Core.Helpers;
using UiPath.TaskMining.Uploader.Core.Model;
using UiPath.TaskMining.Uploader.Core.UploadQueue;
using TaskMining.Common;
using TaskMining.Common.Extensions;
using TaskMining.Common.Helpers;
using TaskMining.Portal.Client.TaskMining.Models.Dataset;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UiPath.ProcessDiscovery.Queue.DataUpload
{
    /// <summary>
    /// Holds a single listener, a single queue and a single AES key, all set during Initialize and
    /// Start, so one instance drives one transporting channel.
    /// </summary>
    internal class DirectTransportingService : ITransportingService
    {
        /// <summary>
        /// One encrypted blob taken from an item's zip, still linked to its owning item.
        /// TransportItemsBatch groups these by Item so that all of one item's blobs upload inside a
        /// single task.
        /// </summary>
        class EntryForUpload
        {
            public TransportingData Item;

            public string Filename;

            public string BlobPath;

            /// <summary>
            /// Holds the whole encrypted payload in memory, produced once by PrepareForUploadAsync
            /// and sent again unchanged on each TryUpload retry.
            /// </summary>
            public byte[] EncryptedStream;
        }

        /// <summary>
        /// Pause after a batch has been uploaded, whatever the result, before the loop starts
        /// filling a new batch.
        /// </summary>
        internal static readonly TimeSpan DelayBetweenTransports = TimeSpan.FromMilliseconds(Settings.QueueConstants.DelayBetweenTransportsMs);

        /// <summary>
        /// Upper bound on the wait between on-demand upload request polls. DoTransportingLoop
        /// shortens it when a non-empty batch is close to its flush deadline.
        /// </summary>
        internal static readonly TimeSpan DelayBetweenUploadRequestsChecks = TimeSpan.FromMilliseconds(Settings.QueueConstants.DelayBetweenUploadRequestsChecksMs);

        /// <summary>
        /// Fixed 50 ms pause after each signed-URL batch request that did not return, including the
        /// last of its three attempts.
        /// </summary>
        internal static readonly TimeSpan GetSignedUrlBatchRetryIntervalStep = TimeSpan.FromMilliseconds(50);

        private const string TaskMiningServiceName = "Task Mining";

        private const string RequestingPublicKeyFailed = "Fetching public key from Task Mining failed. ";

        /// <summary>
        /// Camel-case property names are needed to read the dataset metadata JSON that
        /// CheckIsApiAvailable downloads.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// Set by ReconnectRequest to end the current back-off wait in EnsureTransportingPossible
        /// early. That method resets it before each wait, so a signal sent while no wait is running
        /// is discarded.
        /// </summary>
        private readonly AsyncManualResetEvent _reconnectingWaiter = new AsyncManualResetEvent();

        /// <summary>
        /// Items waiting to join a batch. Only ScheduleItemTransport adds to it; only
        /// DoTransportingLoop removes from it, both in the loop body and in its finally block.
        /// </summary>
        private readonly ConcurrentQueue<TransportingData> _transportingQueue = new ConcurrentQueue<TransportingData>();

        /// <summary>
        /// Set on every enqueue to wake WaitForNewItems. As an auto-reset event, each Set releases
        /// at most one waiter.
        /// </summary>
        private readonly AsyncAutoResetEvent _transportingWaiter = new AsyncAutoResetEvent();

        private readonly IApiTokenProvider _apiTokenProvider;

        /// <summary>
        /// Has one slot. ScheduleItemTransport takes the slot before enqueuing, and the loop gives
        /// it back after each dequeue, so a second caller blocks until the previous item has left
        /// the queue.
        /// </summary>
        private readonly AsyncSemaphore _transportsLimiter = new AsyncSemaphore(1);

        private readonly TimeSpan _batchFillingTime;

        private readonly int _batchSizeLimit;

        private readonly Settings.DirectDataUpload _configuration;

        private readonly ILogger<DirectTransportingService> _logger;

        private readonly int _maxFileUploadAttempts;

        private readonly int _maxParallelUploads;

        /// <summary>
        /// Null until StartUploading succeeds. After that, PrepareForUploadAsync uses it to encrypt
        /// every entry.
        /// </summary>
        private Aes _aes;

        private AifClient _aifClient;

        private ITransportingService.State _currentState;

        /// <summary>
        /// Resolved by StartUploading. It feeds the signed-URL requests and the availability probe,
        /// and its Id must match the downloaded metadata for the probe to pass.
        /// </summary>
        private Dataset _dataset;

        /// <summary>
        /// Resolved by StartUploading and used only for the on-demand upload request lookup.
        /// </summary>
        private Project _project;

        /// <summary>
        /// Set in Start. It receives per-item results, transport errors, alerts and state changes,
        /// and it is dereferenced without a null check everywhere except the CurrentState setter.
        /// </summary>
        private ITransportingService.IEventsListener _listener;

        private TaskMiningClient _taskMiningClient;

        /// <summary>
        /// Attempts and parallelism are clamped to at least 1. This keeps at least one upload try
        /// and avoids a division by zero in UploadBatch's timeout, which divides by
        /// _maxParallelUploads.
        /// </summary>
        public DirectTransportingService(Settings.DirectDataUpload configuration, IApiTokenProvider apiTokenProvider, ILoggerFactory loggerFactory)
        {
            _configuration = configuration;
            _apiTokenProvider = apiTokenProvider;
            _maxFileUploadAttempts = Math.Max(1, configuration.MaxFileUploadAttempts);
            _maxParallelUploads = Math.Max(1, configuration.MaxParallelUploads);
            _batchFillingTime = TimeSpan.FromSeconds(30);
            _batchSizeLimit = 100;
            _logger = loggerFactory.CreateLogger<DirectTransportingService>();
        }

        /// <summary>
        /// Order matters here: InitAifClient creates both clients, and ListenApiTokenUpdates
        /// immediately calls RefreshApiToken, which writes to both of them.
        /// </summary>
        public Result Initialize()
        {
            return Result.Success()
                .Then(InitAifClient)
                .Then(ListenApiTokenUpdates);
        }

        /// <summary>
        /// Returns straight away. The listener is stored first so that the background task and the
        /// CurrentState setter can reach it.
        /// </summary>
        public Task<Result> Start(ITransportingService.IEventsListener listener, CancellationToken cancellation = default(CancellationToken))
        {
            _listener = listener;
            // The task that StartNew returns is not kept, so Start reports success no matter what
            // the background work does later. If StartUploading fails, an error goes to the
            // listener and the loop never starts.
            Task.Factory.StartNew(async delegate
            {
                Result result = await StartUploading(listener);
                if (result.IsFailure)
                {
                    _logger.LogResultError("Failed to start uploading", result);
                    _listener.OnTransportingError(QueueError.FromMessage(QueueErrorCode.ArchivingFolderPathNotFound, result.Error));
                    return Task.CompletedTask;
                }
                return DoTransportingLoop(cancellation);
            }, cancellation, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            return Result.Success();
        }

        /// <summary>
        /// The caller waits here until the single semaphore slot is free, which happens once the
        /// loop has dequeued the previous item. If the wait is cancelled, the item is not enqueued.
        /// Set wakes a loop that is idling in WaitForNewItems.
        /// </summary>
        public async Task<Result> ScheduleItemTransport(TransportingData item, CancellationToken schedulingCancellation = default)
        {
            await _transportsLimiter.WaitAsync(schedulingCancellation);
            _transportingQueue.Enqueue(item);
            _transportingWaiter.Set();
            return Result.Success();
        }

        /// <summary>
        /// The setter ignores writes of the current value, so the listener only sees real
        /// transitions.
        /// </summary>
        public ITransportingService.State CurrentState
        {
            get
            {
                return _currentState;
            }
            private set
            {
                if (_currentState == value)
                {
                    return;
                }
                _currentState = value;
                _listener?.OnStateChanged(_currentState);
            }
        }

        /// <summary>
        /// Releases the back-off wait in EnsureTransportingPossible so the availability probe runs
        /// again without waiting for its interval.
        /// </summary>
        public void ReconnectRequest()
        {
            _logger.LogInformation("Received user signal to force AI Center services accessibility check");
            _reconnectingWaiter.Set();
        }

        /// <summary>
        /// Each iteration rebuilds the metadata from configuration, ensures the dataset has a
        /// version and metadata, unwraps the dataset key for the study, and copies the project,
        /// dataset and AES key into fields. Any exception leads to a delay and another full
        /// iteration, so the method only returns after a success.
        /// </summary>
        private async Task<Result> StartUploading(ITransportingService.IEventsListener listener)
        {
            Result connectedResult;
            int iteration = 1;
            while (true)
            {
                try
                {
                    UploadMetadata metadata = new UploadMetadata
                    {
                        TaskMiningProject = new Project
                        {
                            Id = _configuration.Project.Id
                        },
                        Dataset = new Dataset
                        {
                            Id = _configuration.Dataset.Id,
                            Name = _configuration.Dataset.Name,
                            ProjectId = _configuration.Dataset.ProjectId,
                            TenantId = Guid.Parse(_configuration.Tenant.Id)
                        },
                        TenantId = Guid.Parse(_configuration.Tenant.Id),
                        StudyId = _configuration.StudyId
                    };
                    // The Context bundles both clients, the metadata and the configured public
                    // key. UseKey below then derives the AES instance that is read back as
                    // context.Aes.
                    Context context = new Context(null, _aifClient, _taskMiningClient, metadata, _configuration.PublicKey);
                    await DatasetMetadataHelper.EnsureHasVersionAsync(context, _logger);
                    DatasetMetadata datasetMetadata = await DatasetMetadataHelper.EnsureHasMetadataAsync(context, _logger);
                    // Sends the dataset's encrypted key settings so the service returns the study
                    // key response that UseKey needs. This must follow EnsureHasMetadataAsync,
                    // which supplies datasetMetadata.Encryption.
                    StudyPublicKeyResponse studyPublicKeyResponse = await RequestUnwrappedKey(metadata.StudyId, datasetMetadata.Encryption);
                    context.UseKey(datasetMetadata.Encryption, studyPublicKeyResponse);
                    _project = context.Metadata.TaskMiningProject;
                    _dataset = context.Metadata.Dataset;
                    _aes = context.Aes;
                    connectedResult = Result.Success();
                    break;
                }
                catch (Exception e)
                {
                    // The delay grows linearly: the first failure waits 15000 ms, the second 30000
                    // ms, and so on up to the twentieth failure, which waits 300000 ms.
                    int retryingDelay = iteration * 15000;
                    _logger.LogError(e, $"Transporting channel initialization failed, retrying in {retryingDelay} milliseconds");
                    await Task.Delay(retryingDelay);
                    // The iteration counter stops at 20, so every later retry also waits 300000
                    // ms.
                    if (iteration < 20)
                    {
                        iteration++;
                    }
                }
            }
            return connectedResult;
        }

        /// <summary>
        /// Subscribes first and then refreshes once, so both clients carry the current token even
        /// if no update event ever fires.
        /// </summary>
        private Result ListenApiTokenUpdates()
        {
            _apiTokenProvider.ApiTokenUpdated += OnApiTokenUpdated;
            RefreshApiToken();
            return Result.Success();
        }

        private void OnApiTokenUpdated(object sender, EventArgs e)
        {
            RefreshApiToken();
        }

        /// <summary>
        /// Sends the dataset's encrypted key, salt length and key version. On any exception,
        /// HandleApiRequestException throws an UploadQueueException because rethrow is on by
        /// default, and StartUploading's catch retries.
        /// </summary>
        private async Task<StudyPublicKeyResponse> RequestUnwrappedKey(Guid studyId, DatasetEncryptionSettings encryptionSettings)
        {
            _logger.LogInformation("Fetching public key for data encryption...");
            try
            {
                StudyPublicKeyRequest request = new StudyPublicKeyRequest
                {
                    EncryptedKey = encryptionSettings.KeyEncrypted,
                    SaltLength = encryptionSettings.KeySaltLength,
                    Version = encryptionSettings.KeyVersion
                };
                StudyPublicKeyResponse response = await _taskMiningClient.Studies.GetPublicKeyAsync(studyId, request).ConfigureAwait(continueOnCapturedContext: false);
                _logger.LogInformation($"Public key with version {response.Version} has been retrieved for study ({response.StudyId})");
                return response;
            }
            catch (Exception e)
            {
                HandleApiRequestException(e, RequestingPublicKeyFailed, TaskMiningServiceName);
                return null;
            }
        }

        /// <summary>
        /// Builds a user-facing message and logs it. For ApiRequestException with a response status
        /// of 403, 401 or 407, a hint is appended after a blank line. Unless rethrowException is
        /// false, the exception is wrapped with the built message and thrown.
        /// </summary>
        private void HandleApiRequestException(Exception e, string friendlyMessage, string serviceName, bool rethrowException = true)
        {
            string newline = Environment.NewLine;
            string errorMessage = friendlyMessage;
            if (e is ApiRequestException exception)
            {
                // A missing Response or status leaves the message as the plain friendly text, and
                // any other status code adds no hint.
                HttpStatusCode? statusCode = exception.Response?.StatusCode;
                if (statusCode.HasValue)
                {
                    switch (statusCode.GetValueOrDefault())
                    {
                        case HttpStatusCode.Forbidden:
                            errorMessage = errorMessage + newline + newline + "Server response indicates that you might lack necessary permissions to access " + serviceName + " service";
                            break;
                        case HttpStatusCode.Unauthorized:
                            errorMessage = errorMessage + newline + newline + "Server response indicates that your session might be expired, please restart the app";
                            break;
                        case HttpStatusCode.ProxyAuthenticationRequired:
                            errorMessage = errorMessage + newline + newline + "Proxy Authentication Required";
                            break;
                    }
                }
                _logger.LogApiException(exception, errorMessage, false);
            }
            else
            {
                // Non-API exceptions are logged with the plain friendly message, but the thrown
                // wrapper still uses errorMessage, which equals it in this branch.
                _logger.LogError(e, friendlyMessage);
            }
            if (rethrowException)
            {
                throw new UploadQueueException(errorMessage, e);
            }
        }

        /// <summary>
        /// Runs once at subscription and again on every token update event. Setting the default
        /// Authorization header makes every later request through the task-mining HttpClient carry
        /// the new Bearer token.
        /// </summary>
        private void RefreshApiToken()
        {
            string apiToken = _apiTokenProvider.GetApiToken(false);
            _aifClient.UpdateApiToken(apiToken);
            _taskMiningClient.Context.HttpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiToken);
        }

        /// <summary>
        /// Both clients share one PortalAuthority built from the current token, organization,
        /// tenant name and, only when the provider reports it enabled, a proxy.
        /// </summary>
        private Result InitAifClient()
        {
            string authToken = _apiTokenProvider.GetApiToken(false);
            WebProxy proxy = (_apiTokenProvider.IsProxyEnabled() ? BuildProxy(_apiTokenProvider.GetProxySettings()) : null);
            PortalAuthority authority = new PortalAuthority(authToken, _configuration.Organization, _configuration.Tenant.Name, proxy);
            AifEndpoints aifEndpoints = new AifEndpoints(BuildAiCenterServiceEndpoint(_configuration.ApiBaseUrl), _configuration.ApiVersion);
            TaskMiningEndpoints taskMiningEndpoints = new TaskMiningEndpoints(BuildTaskMiningServiceEndpoint(_configuration.ApiBaseUrl));
            _aifClient = new AifClient(authority, aifEndpoints);
            _taskMiningClient = new TaskMiningClient(authority, taskMiningEndpoints);
            return Result.Success();
        }

        /// <summary>
        /// Runs until cancellation. The DateTime default for batchFillingStart makes the flush
        /// check true on the first pass, which only resets the timer. A MinValue threshold makes
        /// any on-demand item trigger a request check.
        /// </summary>
        private async Task DoTransportingLoop(CancellationToken cancellation)
        {
            List<TransportingData> batch = null;
            DateTime batchFillingStart = default(DateTime);
            uint batchIdx = 0u;
            DateTime uploadRequestsThreshold = DateTime.MinValue;
            try
            {
                while (!cancellation.IsCancellationRequested)
                {
                    // Flushes when the batch window has elapsed or the size limit is reached. For
                    // example, a batch started at 10:00:00 flushes on the first pass at or after
                    // 10:00:30, or earlier once it holds 100 items.
                    if ((DateTime.UtcNow - batchFillingStart >= _batchFillingTime) || batch?.Count >= _batchSizeLimit)
                    {
                        // A null or empty batch is not uploaded, but the timer is still restarted
                        // below.
                        if (batch?.Any() == true)
                        {
                            Result transportBatchResult = await UploadBatch(batch, batchIdx, cancellation);
                            // UploadBatch has already reported the items it removed. Only items
                            // still in the batch after all attempts are reported failed here.
                            if (transportBatchResult.IsFailure)
                            {
                                _logger.LogResultError("Failed to transport items batch along multiple attempts", transportBatchResult);
                                foreach (TransportingData value in batch)
                                {
                                    _logger.LogError("Item '" + value.Id + "' not transported");
                                    _listener.OnItemTransportingFinished(value, Result.Failure("Item transporting failed in scope items batch transporting process, which was failed along multiple attempts"));
                                }
                            }
                            await Task.Delay(DelayBetweenTransports, cancellation);
                        }
                        // Clearing the batch makes the next dequeue create a fresh batch with the
                        // next index.
                        batch = null;
                        batchFillingStart = DateTime.UtcNow;
                    }
                    // With on-demand configuration, the head item is only peeked, never dequeued,
                    // while its CapturedAt is later than the latest known request date. Items
                    // captured at or before the threshold pass straight to the dequeue below.
                    if (_configuration is Settings.OnDemandDirectDataUpload
                        && _transportingQueue.TryPeek(out TransportingData itemToTransport)
                        && itemToTransport.CapturedAt > uploadRequestsThreshold)
                    {
                        _logger.LogInformation("Checking for upload requests...");
                        // Returns the latest requested date, or MinValue on an API error. MinValue
                        // can never be greater than the current threshold, so an error counts as
                        // no new requests.
                        DateTime newUploadRequestsThreshold = await FetchUploadsThresholdDate();
                        if (newUploadRequestsThreshold > uploadRequestsThreshold)
                        {
                            _logger.LogInformation($"Checking for upload requests...Received upload threshold all items captured before '{newUploadRequestsThreshold}'");
                            uploadRequestsThreshold = newUploadRequestsThreshold;
                            // The new threshold covers the head item, so the loop restarts at once
                            // to dequeue it without waiting.
                            if (itemToTransport.CapturedAt <= uploadRequestsThreshold)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            _logger.LogInformation("Checking for upload requests...No new requests");
                        }
                        TimeSpan delayAmount = DelayBetweenUploadRequestsChecks;
                        if (batch != null && batch.Count > 0)
                        {
                            // The flush check at the top has just failed, so elapsed time is under
                            // 30 s and this value is above 5 s. For example, a batch started 20 s
                            // ago gives 30 - 20 + 5 = 15 s. The extra 5 s makes the wake-up land
                            // after the flush deadline.
                            TimeSpan delayTillBatchTransporting = _batchFillingTime - (DateTime.UtcNow - batchFillingStart) + TimeSpan.FromSeconds(5.0);
                            if (delayTillBatchTransporting < delayAmount)
                            {
                                delayAmount = delayTillBatchTransporting;
                            }
                        }
                        _logger.LogInformation($"Waiting before next upload requests check, duration {delayAmount:g}...");
                        await Task.Delay(delayAmount, cancellation);
                        continue;
                    }
                    if (_transportingQueue.TryDequeue(out TransportingData itemDequeued))
                    {
                        EnsureBatchInitialized(ref batch, ref batchFillingStart, ref batchIdx);
                        // Items whose Id is already in the batch are dropped silently, but the
                        // semaphore slot is still released below.
                        if (batch.Find((TransportingData x) => x.Id == itemDequeued.Id) == null)
                        {
                            _logger.LogInformation($"Item '{itemDequeued.Id}' added to transporting batch '{batchIdx}'");
                            batch.Add(itemDequeued);
                        }
                        // Frees the slot so that one blocked ScheduleItemTransport can enqueue its
                        // item.
                        _transportsLimiter.Release();
                    }
                    else
                    {
                        // Nothing is queued, so the loop sleeps until a new item arrives or the
                        // current batch window ends.
                        await WaitForNewItems(batchFillingStart, cancellation);
                    }
                }
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception e)
            {
                // This includes the exception UploadBatch throws when the connection cannot be
                // restored, so the loop stops for good here.
                _logger.LogError(e, "Transporting error");
            }
            finally
            {
                // Runs only when the loop ended without cancellation, such as after an error.
                // Queued items are reported as failed, and each release lets one blocked scheduler
                // continue instead of waiting forever.
                while (!cancellation.IsCancellationRequested && _transportingQueue.TryDequeue(out var itemToTransport))
                {
                    _listener.OnItemTransportingFinished(itemToTransport, Result.Failure("Transporting cancelled"));
                    _transportsLimiter.Release();
                }
                _logger.LogInformation("Transporting channel stopped");
            }
        }

        /// <summary>
        /// The flush timer is restarted when the first item arrives, so the 30 s window counts from
        /// that item rather than from the previous flush. Batch indexes start at 1.
        /// </summary>
        private void EnsureBatchInitialized(ref List<TransportingData> batch, ref DateTime batchFillingStart, ref uint batchIdx)
        {
            if (batch == null)
            {
                batch = new List<TransportingData>();
                batchFillingStart = DateTime.UtcNow;
                batchIdx++;
                _logger.LogInformation($"Transporting batch '{batchIdx}' initialized");
            }
        }

        /// <summary>
        /// Waits for the rest of the batch window. For example, if 12 s of 30 s have elapsed, it
        /// waits up to 18 s. It returns at once when the window has already passed.
        /// </summary>
        private async Task WaitForNewItems(DateTime batchFillingStart, CancellationToken cancellation)
        {
            TimeSpan delayAmount = DateTime.UtcNow - batchFillingStart;
            if (!(delayAmount < _batchFillingTime))
            {
                return;
            }
            delayAmount = _batchFillingTime - delayAmount;
            using CancellationTokenSource delayedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The linked source ends the wait when the window runs out or when the outer token is
            // cancelled. In both cases the cancellation surfacing as TaskCanceledException is
            // swallowed, and the loop condition decides what happens next.
            delayedCancellation.CancelAfter(delayAmount);
            try
            {
                await _transportingWaiter.WaitAsync(delayedCancellation.Token);
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>
        /// Makes up to _maxFileUploadAttempts attempts. Succeeded items and items with Fail or
        /// AccessFailed outcomes are reported and removed; items with any other outcome remain for
        /// the next attempt. After every attempt that leaves items behind, connectivity is
        /// confirmed before retrying.
        /// </summary>
        private async Task<Result> UploadBatch(List<TransportingData> batch, uint batchIdx, CancellationToken cancellation)
        {
            _logger.LogInformation($"Started transporting items batch '{batchIdx}'");
            int retriesNumber = 0;
            Result transportItemsBatchResult;
            while (true)
            {
                Result result;
                using (CancellationTokenSource timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    // The timeout is recomputed every attempt from the shrinking batch. For
                    // example, 100 items with 4 parallel uploads allow 30 × 100 / 4 = 750 s, and 8
                    // remaining items allow 60 s.
                    timeoutCancellation.CancelAfter(TimeSpan.FromSeconds(30.0 * batch.Count / _maxParallelUploads));
                    try
                    {
                        Result<IReadOnlyDictionary<TransportingData, TransportFileResult>> transportBatchResult = await TransportItemsBatch(batch, timeoutCancellation.Token);
                        transportItemsBatchResult = transportBatchResult;
                        if (transportBatchResult.IsSuccess)
                        {
                            IReadOnlyDictionary<TransportingData, TransportFileResult> results = transportBatchResult.Value;
                            foreach (KeyValuePair<TransportingData, TransportFileResult> success in from x in results
                                     where x.Value.Successful
                                     select x)
                            {
                                batch.Remove(success.Key);
                                _listener.OnItemTransportingFinished(success.Key, Result.Success());
                            }
                            if (!batch.Any())
                            {
                                break;
                            }
                            foreach (KeyValuePair<TransportingData, TransportFileResult> item in from x in results
                                     where x.Value.Outcome == TransportFileOutcome.Fail || x.Value.Outcome == TransportFileOutcome.AccessFailed
                                     select x)
                            {
                                batch.Remove(item.Key);
                                _listener.OnItemTransportingFinished(item.Key, Result.Failure($"Item transporting failed due IO problems with results file, outcome: {item.Value.Outcome}", item.Value.Exception));
                            }
                            if (!batch.Any())
                            {
                                break;
                            }
                            // The failure carries the outcome and exception of the first remaining
                            // item only, as a sample of why the attempt failed.
                            transportItemsBatchResult = Result.Failure($"Items not transported, outcome: {results[batch.First()].Outcome}", results[batch.First()].Exception);
                        }
                    }
                    catch (TaskCanceledException e)
                    {
                        transportItemsBatchResult = Result.Failure("Transporting cancelled", e);
                        if (cancellation.IsCancellationRequested)
                        {
                            throw;
                        }
                    }
                    catch (Exception e)
                    {
                        transportItemsBatchResult = Result.Failure("Unexpected transporting error", e);
                    }
                }
                if (transportItemsBatchResult.IsFailure)
                {
                    _logger.LogResultError($"Items batch '{batchIdx}' transporting attempt ({retriesNumber + 1} of {_maxFileUploadAttempts}) failed. Retrying...", transportItemsBatchResult);
                }
                // A failed connectivity check under cancellation becomes a TaskCanceledException.
                // Any other failure notifies the listener and throws, which stops
                // DoTransportingLoop.
                result = await EnsureTransportingPossible(cancellation);
                if (result.IsFailure)
                {
                    if (cancellation.IsCancellationRequested)
                    {
                        throw new TaskCanceledException(result.Error, result.Exception);
                    }
                    _logger.LogResultError("Stopping transporting channel due denied or no way to restore connection", result);
                    _listener.OnTransportingError(QueueError.FromMessage(QueueErrorCode.ArchivingFolderPathNotFound, "Failed to restore connection with AI Center"));
                    throw new Exception("Failed to restore connection with AI Center");
                }
                // For example, with a limit of 3, attempts 1, 2 and 3 run, and the third attempt's
                // failure result is returned.
                if (++retriesNumber >= _maxFileUploadAttempts)
                {
                    break;
                }
            }
            return transportItemsBatchResult;
        }

        /// <summary>
        /// A quick probe returns success straight away. Otherwise it raises an alert, then cycles
        /// Reconnecting, probe, Suspended and wait, using growing intervals, until a probe
        /// succeeds. At that point it switches to Working and dismisses the alert.
        /// </summary>
        private Task<Result> EnsureTransportingPossible(CancellationToken cancellation)
        {
            return Result.Try(async delegate
            {
                if (await CheckIsApiAvailable(cancellation))
                {
                    return Result.Success();
                }
                int currentWaitDelayIdx = 0;
                CurrentState = ITransportingService.State.Suspended;
                _listener.OnTransportingAlert(new QueueAlert
                {
                    CodeDescription = QueueAlertCode.AiCenterStorageNotAccessible,
                    AlertMessage = "AI Center API not accessible"
                });
                while (true)
                {
                    CurrentState = ITransportingService.State.Reconnecting;
                    if (await CheckIsApiAvailable(cancellation))
                    {
                        _logger.LogInformation("Transport connection restored");
                        break;
                    }
                    CurrentState = ITransportingService.State.Suspended;
                    // The index is incremented before the lookup, so the first wait uses element 1
                    // of the table, never element 0. Once the last element is reached, every later
                    // wait uses it.
                    int waitDelaySeconds = TransportingConstants.TransportingAccessCheckIntervalsSeconds[Math.Min(++currentWaitDelayIdx, TransportingConstants.TransportingAccessCheckIntervalsSeconds.Length - 1)];
                    _logger.LogInformation($"Transport failed to establish connection, attempt {currentWaitDelayIdx}, next attempt after {waitDelaySeconds}s");
                    using CancellationTokenSource reconnectingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                    reconnectingCts.CancelAfter(TimeSpan.FromSeconds(waitDelaySeconds));
                    // Reset happens before the wait, so only a ReconnectRequest made during this
                    // wait shortens it.
                    _reconnectingWaiter.Reset();
                    try
                    {
                        await _reconnectingWaiter.WaitAsync(reconnectingCts.Token);
                    }
                    catch (TaskCanceledException) when (!cancellation.IsCancellationRequested)
                    {
                    }
                }
                CurrentState = ITransportingService.State.Working;
                _listener.OnTransportingAlertDismiss(QueueAlertCode.AiCenterStorageNotAccessible);
                return Result.Success();
            });
        }

        /// <summary>
        /// Probes the API by downloading the dataset's "_dsmeta.json" through a signed URL and
        /// requiring that its DatasetId matches the current dataset. ApiRequestException and
        /// HttpRequestException count as unavailable; other exceptions propagate. The token is not
        /// passed to these calls.
        /// </summary>
        private async Task<bool> CheckIsApiAvailable(CancellationToken cancellation)
        {
            try
            {
                AifClient client = _aifClient;
                BatchSignedUrlResponse signedUrlsResponse = await client.SignedUrl.GetSignedUrlForDownloadAsync("_dsmeta.json", _dataset);
                if (signedUrlsResponse == null)
                {
                    return false;
                }
                string content = Encoding.UTF8.GetString(await client.DatasetFiles.DownloadAsync(signedUrlsResponse.Data[0]));
                DatasetMetadata datasetMetadata = JsonConvert.DeserializeObject<DatasetMetadata>(content, JsonSettings);
                return datasetMetadata != null && datasetMetadata.DatasetId == _dataset.Id;
            }
            catch (ApiRequestException)
            {
                return false;
            }
            catch (HttpRequestException)
            {
                return false;
            }
        }

        /// <summary>
        /// Every item starts as Unset. Zip access failure gives AccessFailed and a preparation
        /// error gives ContentExpectationFailed. One signed-URL request covers all blobs, and its
        /// failure fails the whole batch. Items are then uploaded in waves of at most
        /// _maxParallelUploads; for example, 5 items with a limit of 2 run as waves of 2, 2 and 1.
        /// </summary>
        private async Task<Result<IReadOnlyDictionary<TransportingData, TransportFileResult>>> TransportItemsBatch(IReadOnlyCollection<TransportingData> batch, CancellationToken cancellation)
        {
            try
            {
                Dictionary<TransportingData, TransportFileResult> itemsTransportingResults = new Dictionary<TransportingData, TransportFileResult>();
                List<EntryForUpload> blobsToUpload = new List<EntryForUpload>();
                foreach (TransportingData item in batch)
                {
                    string filename = item.File.FullName;
                    itemsTransportingResults[item] = TransportFileResult.Unset(filename);
                    CapturedActionZipFile zipFile = new CapturedActionZipFile(filename, true);
                    if (!(await zipFile.TryAccessAsync()))
                    {
                        itemsTransportingResults[item] = TransportFileResult.AccessFailed(filename);
                        continue;
                    }
                    try
                    {
                        IList<CapturedActionUploadEntry> entries = await zipFile.LoadUploadEntriesAsync(cancellation);
                        List<EntryForUpload> preparedInfo = await PrepareForUploadAsync(item, entries, cancellation);
                        blobsToUpload.AddRange(preparedInfo);
                        // Entries are disposed only after PrepareForUploadAsync has copied their
                        // streams into encrypted byte arrays. When preparation throws, this line
                        // is skipped.
                        entries.DisposeAll();
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, $"Failed to prepare entries for upload from zip '{item.File.Name}'");
                        itemsTransportingResults[item] = TransportFileResult.ContentExpectationFailed(filename, e);
                    }
                }
                Result<IReadOnlyDictionary<EntryForUpload, SignedUrl>> fetchUrlsResult = await FetchUploadUrlsForBlobs(blobsToUpload);
                if (fetchUrlsResult.IsFailure)
                {
                    return fetchUrlsResult.ConvertFailure<IReadOnlyDictionary<TransportingData, TransportFileResult>>();
                }
                // Items that produced no blobs do not appear in any group, so their result stays
                // Unset.
                IEnumerable<IGrouping<TransportingData, (EntryForUpload, SignedUrl)>> itemsGrouped = from x in fetchUrlsResult.Value
                                                                                                     group (x.Key, x.Value) by x.Key.Item;
                List<(TransportingData, Task<Result>)> uploadTasks = new List<(TransportingData, Task<Result>)>(_maxParallelUploads);
                foreach (IGrouping<TransportingData, (EntryForUpload, SignedUrl)> blobGroup in itemsGrouped)
                {
                    TransportingData itemToTransport = blobGroup.Key;
                    // A null URL means the response carried no entry for that blob path. The whole
                    // item is skipped, because uploading only part of it is not allowed.
                    if (blobGroup.Any(((EntryForUpload, SignedUrl) x) => x.Item2 == null))
                    {
                        itemsTransportingResults[itemToTransport] = TransportFileResult.PreconditionFailed(itemToTransport.File.FullName, new Exception("Not all parts have assigned upload path"));
                        continue;
                    }
                    if (uploadTasks.Count >= _maxParallelUploads)
                    {
                        await WaitForParallelUploadsFinished(uploadTasks, itemsTransportingResults);
                        uploadTasks.Clear();
                    }
                    // An item's blobs upload one after another, and the first blob failure ends
                    // that item's task with the failure.
                    Task<Result> task = Task.Run(async delegate
                    {
                        foreach (var (entry, uploadPath) in blobGroup)
                        {
                            Result uploadResult = await TryUpload(entry, uploadPath, cancellation);
                            if (uploadResult.IsFailure)
                            {
                                return uploadResult;
                            }
                        }
                        return Result.Success();
                    }, cancellation);
                    uploadTasks.Add((itemToTransport, task));
                }
                await WaitForParallelUploadsFinished(uploadTasks, itemsTransportingResults);
                return Result.Success((IReadOnlyDictionary<TransportingData, TransportFileResult>)itemsTransportingResults);
            }
            catch (Exception e)
            {
                return Result.Failure<IReadOnlyDictionary<TransportingData, TransportFileResult>>("Failed to transport items batch", e);
            }
        }

        /// <summary>
        /// Exceptions from WhenAll are swallowed, and each task is inspected on its own. Faulted or
        /// cancelled tasks leave the item's previous result in place, normally Unset, so
        /// UploadBatch keeps the item for another attempt.
        /// </summary>
        private async Task WaitForParallelUploadsFinished(IReadOnlyCollection<(TransportingData, Task<Result>)> uploadTasks, Dictionary<TransportingData, TransportFileResult> itemsTransportingResults)
        {
            try
            {
                await Task.WhenAll(uploadTasks.Select(((TransportingData, Task<Result>) x) => x.Item2).ToArray());
            }
            catch
            {
            }
            foreach (var (itemToTransport, task) in uploadTasks)
            {
                if (task.Status != TaskStatus.RanToCompletion)
                {
                    continue;
                }
                Result result = task.Result;
                if (result.IsSuccess)
                {
                    itemsTransportingResults[itemToTransport] = TransportFileResult.Success(itemToTransport.File.FullName);
                    continue;
                }
                itemsTransportingResults[itemToTransport] = TransportFileResult.TransportFailed(itemToTransport.File.FullName, result.Exception);
                _logger.LogResultError("Failed to upload item", result);
            }
        }

        /// <summary>
        /// Makes up to three requests 50 ms apart, and only ApiRequestException is retried.
        /// Response URLs are paired with request paths by position. A shorter response leaves the
        /// trailing paths mapped to null, and duplicate blob paths make ToDictionary throw, which
        /// propagates to TransportItemsBatch.
        /// </summary>
        private async Task<Result<IReadOnlyDictionary<EntryForUpload, SignedUrl>>> FetchUploadUrlsForBlobs(IReadOnlyCollection<EntryForUpload> blobs)
        {
            int retriesNumber = 0;
            while (true)
            {
                try
                {
                    string[] blobpaths = blobs.Select((EntryForUpload x) => x.BlobPath).ToArray();
                    BatchSignedUrlRequest request = new BatchSignedUrlRequest
                    {
                        Dataset = _dataset,
                        BlobPaths = blobpaths,
                        Method = SignedUrlMethod.Put
                    };
                    SignedUrl[] signedUrls = (await _aifClient.SignedUrl.GetSignedUrlBatchAsync(request)).Data;
                    Dictionary<string, SignedUrl> signedUrlsMap = blobpaths.Zip(signedUrls, (string blobPath, SignedUrl signedUrl) => (blobPath, signedUrl)).ToDictionary(((string blobPath, SignedUrl signedUrl) x) => x.blobPath, ((string blobPath, SignedUrl signedUrl) x) => x.signedUrl);
                    IReadOnlyDictionary<EntryForUpload, SignedUrl> result = blobs.ToDictionary((EntryForUpload x) => x, ((EntryForUpload x) => signedUrlsMap.ContainsKey(x.BlobPath) ? signedUrlsMap[x.BlobPath] : null));
                    return Result.Success(result);
                }
                catch (ApiRequestException ex)
                {
                    _logger.LogError(ex, $"Signed URL failed. Status code: {ex.Response.StatusCode}.\nSent: {ex.Response.RequestMessage?.RequestUri}.\nResponse: {ex.Response.ContentString}");
                }
                await Task.Delay(GetSignedUrlBatchRetryIntervalStep);
                if (++retriesNumber >= 3)
                {
                    break;
                }
            }
            return Result.Failure<IReadOnlyDictionary<EntryForUpload, SignedUrl>>("Failed to fetch signed urls for items batch along multiple attempts");
        }

        /// <summary>
        /// Skips entries whose blob path cannot be built, so the result may be shorter than the
        /// entry list. Screenshots get a different path through the flag passed in. Each kept entry
        /// is encrypted into a byte array with the shared AES instance.
        /// </summary>
        private async Task<List<EntryForUpload>> PrepareForUploadAsync(TransportingData item, IList<CapturedActionUploadEntry> uploadEntries, CancellationToken cancellation)
        {
            List<EntryForUpload> results = new List<EntryForUpload>(uploadEntries.Count);
            foreach (CapturedActionUploadEntry uploadEntry in uploadEntries)
            {
                string blobPath = AiFabricFilePathHelper.GetAiFabricFilePathForQueueReadyFile(new ActionFile(item.File.FullName, uploadEntry.Identifier), uploadEntry.Kind == CapturedActionEntryKind.Screenshot);
                if (blobPath == null)
                {
                    _logger.LogError($"Failed to construct projected file for blob '{uploadEntry}', likely the zip is corrupted, will be skipped.");
                    continue;
                }
                byte[] encryptedData = await EncryptionHelper.EncryptAsync(uploadEntry.Stream, _aes, cancellation);
                results.Add(new EntryForUpload
                {
                    Item = item,
                    Filename = uploadEntry.Filename,
                    BlobPath = blobPath,
                    EncryptedStream = encryptedData
                });
            }
            return results;
        }

        /// <summary>
        /// Returns the latest RequestedDate among the pending requests. It returns MinValue when
        /// there are none or when the API call fails, which is logged without rethrow. Other
        /// exceptions propagate and stop DoTransportingLoop.
        /// </summary>
        private async Task<DateTime> FetchUploadsThresholdDate()
        {
            IReadOnlyCollection<OnDemandRequest> onDemandRequests;
            try
            {
                onDemandRequests = await _taskMiningClient.OnDemandRequests.GetUploadRequests(_project.Id);
            }
            catch (ApiRequestException e)
            {
                HandleApiRequestException(e, "Checking for upload requests failed", TaskMiningServiceName, false);
                return DateTime.MinValue;
            }
            DateTime uploadRequestsThreshold = DateTime.MinValue;
            if (onDemandRequests.Count > 0)
            {
                uploadRequestsThreshold = onDemandRequests.Max((OnDemandRequest x) => x.RequestedDate);
            }
            return uploadRequestsThreshold;
        }

        /// <summary>
        /// Retries a PUT up to _maxFileUploadAttempts times, 500 ms apart, and checks cancellation
        /// before each try. A 401, 403 or 407 response returns at once, because retrying cannot
        /// help. The pause also follows the final failed attempt; for example, a limit of 3 means
        /// three PUTs and three pauses.
        /// </summary>
        private async Task<Result> TryUpload(EntryForUpload entry, SignedUrl uploadPath, CancellationToken cancellation)
        {
            int retriesNumber = 0;
            Result opResult = default(Result);
            while (true)
            {
                if (cancellation.IsCancellationRequested)
                {
                    return Result.Failure("Blob '" + entry.Filename + "' upload cancelled");
                }
                try
                {
                    await _aifClient.DatasetFiles.UploadAsync(uploadPath, entry.EncryptedStream);
                    opResult = Result.Success();
                    break;
                }
                catch (Exception e)
                {
                    HandleUploadException(entry.Filename, e);
                    opResult = Result.Failure("Failed to upload blob '" + entry.Filename + "'", e);
                    ApiRequestException apiRequestException = e as ApiRequestException;
                    if (apiRequestException != null && apiRequestException.Response?.StatusCode is HttpStatusCode statusCode
                        && (statusCode == HttpStatusCode.Unauthorized || statusCode == HttpStatusCode.Forbidden || statusCode == HttpStatusCode.ProxyAuthenticationRequired))
                    {
                        return opResult;
                    }
                }
                // A cancellation during this pause throws TaskCanceledException out of the method
                // instead of returning a failure result.
                await Task.Delay(TimeSpan.FromMilliseconds(500), cancellation);
                if (++retriesNumber >= _maxFileUploadAttempts)
                {
                    break;
                }
            }
            if (opResult.IsFailure)
            {
                // The final failure keeps only the exception from the last attempt.
                opResult = Result.Failure("Failed to upload blob '" + entry.Filename + "' along multiple attempts, Latest attempt's error:", opResult.Exception);
            }
            return opResult;
        }

        /// <summary>
        /// Only logs. An inner HttpRequestException is labelled as connectivity-related and passes
        /// true to LogApiException; any other API error passes false.
        /// </summary>
        private void HandleUploadException(string blobName, Exception e)
        {
            string friendlyMessage = "Failed to upload blob '" + blobName + "';";
            if (e is ApiRequestException exception)
            {
                if (exception.InnerException is HttpRequestException)
                {
                    _logger.LogApiException(exception, friendlyMessage + " Appears to be connectivity related", true);
                }
                else
                {
                    _logger.LogApiException(exception, friendlyMessage + " Appears like either API or connectivity problem", false);
                }
            }
            else
            {
                _logger.LogError(e, friendlyMessage + " Error: " + e.Message);
            }
        }

        /// <summary>
        /// Builds "host:port" with bypass-on-local enabled. Explicit credentials are attached only
        /// when proxy authentication is enabled, and default credentials are turned off in that
        /// case.
        /// </summary>
        private static WebProxy BuildProxy(Proxy proxySettings)
        {
            string address = $"{proxySettings.Host}:{proxySettings.Port}";
            if (proxySettings.AuthIsEnabled)
            {
                return new WebProxy(address, true)
                {
                    UseDefaultCredentials = false,
                    Credentials = new NetworkCredential(proxySettings.Username, proxySettings.Password)
                };
            }
            return new WebProxy(address, true);
        }

        private static string BuildAiCenterServiceEndpoint(string baseUrl)
        {
            // Appends a path template whose {organization} and {tenant} placeholders are kept
            // literal; no substitution happens here.
            return baseUrl + "/{organization}/{tenant}/aifabric_";
        }

        private static string BuildTaskMiningServiceEndpoint(string baseUrl)
        {
            return baseUrl + "/{organization}/{tenant}/taskmining_";
        }
    }
}
