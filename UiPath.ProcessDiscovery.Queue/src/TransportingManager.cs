/*
 * Moves processed screenshot results from local storage to an upload target, using a transport
 * service chosen from the data upload settings. Initialize builds and initializes that service.
 * Start runs a long-lived loop that takes queue items, pairs each with its stored results file and
 * hands it to the service to schedule; StopAsync cancels that loop and waits for it. The service
 * reports back through the listener methods at the end of the class, which mark items transported
 * or skipped and update a consecutive failure count that the loop reads. Suspend and Resume gate
 * the loop through a shared reset event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Nito.AsyncEx;
using TaskMining.Common;
using TaskMining.Common.Extensions;
using TaskMining.Common.Helpers;
using UiPath.ProcessDiscovery.Queue.Communication.Status.Models;
using UiPath.ProcessDiscovery.Queue.DataUpload;
using UiPath.ProcessDiscovery.Queue.Exceptions;
using UiPath.ProcessDiscovery.Queue.Extensions;
using UiPath.ProcessDiscovery.Queue.Settings;
using UiPath.ProcessDiscovery.Queue.Storage;

namespace UiPath.ProcessDiscovery.Queue
{
    /// <summary>
    /// Passes itself to the transport service's Start, so the methods in the
    /// ITransportingService.IEventsListener region are called by the service and can run while the
    /// loop is running.
    /// </summary>
    public class TransportingManager : ITransportingController, ITransportingService.IEventsListener
    {
        /// <summary>
        /// Receives everything the manager reports outward: state changes (only real changes, see
        /// CurrentState), errors, alerts and their dismissal, and whether each item was transported
        /// or skipped.
        /// </summary>
        public interface IEventsListener
        {
            void OnTransportStateChanged(TransportingState newState);

            void OnQueueError(QueueError queueError);

            void OnQueueAlert(QueueAlert queueAlert);

            void OnQueueAlertDismiss(QueueAlertCode queueAlertCode);

            void OnQueueTransportedScreenshot(QueueItem queueItem);

            void OnQueueSkippedScreenshotTransport(QueueItem queueItem);
        }

        public readonly IQueueSettings Settings;
        public readonly IEventsListener EventsListener;
        public readonly ILogger<TransportingManager> Logger;
        public readonly ILoggerFactory LoggerFactory;
        public readonly IQueueItemsProvider QueueItemsProvider;
        public readonly IQueueStorageProvider QueueStorageProvider;
        public readonly IDataStorageProvider DataStorageProvider;
        public readonly IApiTokenProvider ApiTokenProvider;

        /// <summary>
        /// Set by Initialize; while it stays null, Start runs no loop and reports Disabled instead.
        /// </summary>
        private ITransportingService _transportingService;
        /// <summary>
        /// The unwrapped task of DoTransporting, so it completes only when the loop itself ends;
        /// StopAsync waits on it.
        /// </summary>
        private Task _transportingTask;

        /// <summary>
        /// Cancels the whole loop; created in Start and cancelled only by StopAsync.
        /// </summary>
        private CancellationTokenSource _transportingCancellation;
        /// <summary>
        /// Per-item source linked to the loop token, so Suspend can cancel only the current item
        /// while a stop cancels both. It is null between items, because the loop's finally disposes
        /// and clears it.
        /// </summary>
        private CancellationTokenSource _itemTransportingCancellation;
        /// <summary>
        /// Held by Suspend when calling Cancel and by the loop when disposing, so Cancel never runs
        /// on a source that is being disposed and cleared at the same moment.
        /// </summary>
        private readonly object _itemTransportingCancellationLock = new object();

        /// <summary>
        /// Starts set, meaning not suspended; Suspend resets it and Resume sets it again, and the
        /// loop waits on it before each item.
        /// </summary>
        private readonly AsyncManualResetEvent _transportingSuspend = new AsyncManualResetEvent(set: true);
        /// <summary>
        /// Volatile because Suspend's spin on one thread reads what the loop writes on another.
        /// </summary>
        private volatile TransportingState _currentState;

        /// <summary>
        /// Counts failures in a row. Exceptions in the loop and failed results from the service
        /// raise it; it is reset to zero when the loop starts and on each successful transport.
        /// </summary>
        private int _totalConsecutiveItemsTransportingFails;
        /// <summary>
        /// Read from settings in Initialize; the loop stops once the count reaches it.
        /// </summary>
        private int _maxConsecutiveItemsTransportingFails;
        private bool _shouldBatchResults;

        public TransportingState CurrentState
        {
            get => _currentState;
            // Notifies the listener only when the value actually changes, so repeated assignments,
            // such as restoring Working after each wait, raise no event. The listener runs on
            // whichever thread sets the state.
            private set
            {
                if (_currentState == value)
                    return;

                _currentState = value;
                EventsListener.OnTransportStateChanged(_currentState);
            }
        }

        public TransportingManager(
            IQueueItemsProvider queueItemsProvider,
            IQueueStorageProvider queueStorageProvider,
            IDataStorageProvider dataStorageProvider,
            IEventsListener eventsListener,
            IApiTokenProvider apiTokenProvider,
            IQueueSettings settings,
            ILoggerFactory loggerFactory)
        {
            #region dependency injection

            EventsListener = eventsListener;
            Settings = settings;
            LoggerFactory = loggerFactory;
            Logger = LoggerFactory.CreateLogger<TransportingManager>();
            DataStorageProvider = dataStorageProvider;
            QueueStorageProvider = queueStorageProvider;
            QueueItemsProvider = queueItemsProvider;
            ApiTokenProvider = apiTokenProvider;

            #endregion
        }

        internal static readonly TimeSpan
            WaitWhenNoTransportingItem = TimeSpan.FromMilliseconds(QueueConstants.WaitWhenNoTransportingItemMs);

        /// <summary>
        /// Pause after an item is scheduled, before the next one is taken; it is cancellable
        /// through the item token.
        /// </summary>
        internal static readonly TimeSpan
            WaitWhenItemTransported = TimeSpan.FromMilliseconds(QueueConstants.DelayBetweenTransportsMs);

        /// <summary>
        /// Pause of 5 seconds after the service refuses to schedule an item.
        /// </summary>
        internal static readonly TimeSpan
            WaitWhenItemTransportFailed = TimeSpan.FromMilliseconds(5000);

        /// <summary>
        /// Resolves the service and initializes it, and only after that stores it along with the
        /// failure limit and batching flag. When DataUpload is null, no service is resolved and
        /// _transportingService stays null, which makes Start report Disabled. Returns a completed
        /// task because every step here is synchronous.
        /// </summary>
        public Task<Result> Initialize()
        {
            var result = Result.Success()
                               .Then(() => ResolveTransportingService()
                                   .Then(transportingService =>
                                   {
                                       return transportingService.Initialize()
                                                                 .Then(() =>
                                                                 {
                                                                     _transportingService = transportingService;
                                                                     _maxConsecutiveItemsTransportingFails = Settings.MaxNumberOfConsecutiveFailedSteps;
                                                                     _shouldBatchResults = Settings.DataUpload.ResultsBatching;
                                                                     if (!_shouldBatchResults)
                                                                     {
                                                                         return Result.Failure("Results batching feature is disabled");
                                                                     }

                                                                     return Result.Success();
                                                                 });
                                   }, Result.Success));
            return Task.FromResult(result);
        }

        /// <summary>
        /// Picks the service from the runtime type of the DataUpload settings. A network shared
        /// folder target gets the NSF service with the queue settings, and a direct upload gets the
        /// direct service with the API token provider. Any other settings type throws instead of
        /// returning Nothing.
        /// </summary>
        private Maybe<ITransportingService> ResolveTransportingService()
        {
            if (Settings.DataUpload == null)
                return Maybe<ITransportingService>.Nothing;

            ITransportingService transportingService;

            switch (Settings.DataUpload)
            {
                case NetworkSharedFolderDataUpload nsfSettings:
                    transportingService = new NsfTransportingService(nsfSettings, Settings, LoggerFactory);
                    break;

                case DirectDataUpload directSettings:
                    transportingService = new DirectTransportingService(directSettings, ApiTokenProvider, LoggerFactory);
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            return Maybe<ITransportingService>.FromValue(transportingService);
        }

        /// <summary>
        /// Starts the loop with LongRunning, which asks the default scheduler for a dedicated
        /// thread. StartNew with an async delegate returns a task of a task; Unwrap gives the inner
        /// one, without which StopAsync's wait would finish at the loop's first await.
        /// </summary>
        public Task<Result> Start()
        {
            var result = Result.Try(() =>
            {
                if (_transportingService != null)
                {
                    var cts = new CancellationTokenSource();
                    _transportingTask = Task.Factory.StartNew(() => DoTransporting(cts.Token),
                        cts.Token,
                        TaskCreationOptions.LongRunning,
                        TaskScheduler.Default).Unwrap();
                    _transportingCancellation = cts;
                }
                else
                {
                    Logger.LogInformation("Transport disabled, results are storing locally...");
                    CurrentState = TransportingState.Disabled;
                }

                return Result.Success();
            });
            return Task.FromResult(result);
        }

        /// <summary>
        /// Does nothing for states that have no running loop. For active states it cancels the loop
        /// token and races the loop task against a 30 second delay. If the delay wins, the result
        /// is a failure and the loop may still be running; otherwise a faulted loop task gives a
        /// failure carrying its exception. An unknown state throws.
        /// </summary>
        public Task<Result> StopAsync()
        {
            Logger.LogInformation("Stopping transporting queue...");
            return Result.Try(async () =>
                        {
                            switch (CurrentState)
                            {
                                case TransportingState.NonInitialized:
                                case TransportingState.Stopped:
                                case TransportingState.Disabled:
                                    return Result.Success();

                                case TransportingState.Starting:
                                case TransportingState.Working:
                                case TransportingState.Suspended:
                                case TransportingState.Reconnecting:
                                    _transportingCancellation.Cancel();

                                    var delay   = TimeSpan.FromSeconds(30 );
                                    var delayTask = Task.Delay(delay);

                                    Task task = await Task.WhenAny(delayTask, _transportingTask);
                                    if (task == delayTask)
                                    {
                                        return Result.Failure($"Transporting task non stopped for {delay.TotalSeconds}s after stop request");
                                    }

                                    if (_transportingTask.IsFaulted)
                                    {
                                        return Result.Failure("Transporting task was stopped with error", _transportingTask.Exception);
                                    }

                                    return Result.Success();

                                default:
                                    throw new ArgumentOutOfRangeException();
                            }

                        }, "Failed to stop transporting queue")
                       .IfSuccess(() => { Logger.LogInformation("Done stopping transporting queue..."); })
                       .IfFailure((error, exception) =>
                       {
                           Logger.LogResultError("Failed to normally stop transporting queue", error, exception);
                       });
        }

        /// <summary>
        /// Only a Working loop can be suspended. Resetting the event makes the loop park at its
        /// next wait, and cancelling the item token cuts short any schedule or delay in progress so
        /// the loop gets there quickly. The caller is blocked until the loop reports Suspended or
        /// Stopped.
        /// </summary>
        public void Suspend()
        {
            if (CurrentState != TransportingState.Working)
                return;

            _transportingSuspend.Reset();
            lock (_itemTransportingCancellationLock)
                _itemTransportingCancellation?.Cancel();
            SpinWait.SpinUntil(CheckIsSuspended);
        }

        private bool CheckIsSuspended()
        {
            // a loop that ended (too many failures, a stop, a service that stopped) never suspends
            return _currentState == TransportingState.Suspended || _currentState == TransportingState.Stopped;
        }

        /// <summary>
        /// Setting the event releases the loop's wait; calling this while not suspended leaves an
        /// already set event unchanged.
        /// </summary>
        public void Resume()
        {
            _transportingSuspend.Set();
        }

        // Long running operation in dedicated thread/task.
        private async Task DoTransporting(CancellationToken transportingCancellation)
        {
            // Starts the service with this manager as its listener; a failed start is reported as
            // ArchivingFolderPathNotFound and ends the loop. Every way out passes through the two
            // outer catches below and ends with the state set to Stopped.
            Logger.LogInformation("Starting transporting queue...");
            try
            {
                CurrentState = TransportingState.Starting;
                var result = await _transportingService.Start(this, transportingCancellation);
                if (result.IsFailure)
                {
                    Logger.LogResultError("Failed to initialize results transport", result);
                    EventsListener.OnQueueError(QueueError.FromMessage(QueueErrorCode.ArchivingFolderPathNotFound, result.Error));
                    throw new StopTransportingException();
                }

                // On a fresh start, the failure count begins at zero.
                _totalConsecutiveItemsTransportingFails = 0;
                CurrentState = TransportingState.Working;
                while (true)
                {
                    // Remembers the state before parking so it can be restored afterwards; a
                    // Reconnecting state set by the service therefore survives the wait.
                    var oldState = CurrentState;

                    if (_transportingSuspend.IsSet == false)
                        CurrentState = TransportingState.Suspended;

                    // Returns at once when not suspended; a cancelled loop token also ends the
                    // wait.
                    await _transportingSuspend.WaitAsync(transportingCancellation);
                    CurrentState = oldState;

                    // Checked after the wait, so a stop requested while not suspended still leaves
                    // before another item is taken.
                    if (transportingCancellation.IsCancellationRequested)
                        throw new StopTransportingException();

                    // Example with a limit of 3: after one failure the log reads 2 of 3, after two
                    // it reads 3 of 3, and on reaching three the loop reports TooManyFilesSkipped
                    // and stops. A schedule refused with a failure result does not raise the
                    // count; only exceptions here and failed service results do.
                    if (_totalConsecutiveItemsTransportingFails > 0)
                    {
                        if (_totalConsecutiveItemsTransportingFails < _maxConsecutiveItemsTransportingFails)
                        {
                            Logger.LogError($"Total consecutive failed results transports {_totalConsecutiveItemsTransportingFails + 1} of {_maxConsecutiveItemsTransportingFails} max allowed");
                        }
                        else
                        {
                            Logger.LogError("Too much consecutive failed results transports, queue stopping...");
                            EventsListener.OnQueueError(QueueError.FromMessage(QueueErrorCode.TooManyFilesSkipped, "Too much consecutive failed results transports, queue stopping..."));
                            throw new StopTransportingException();
                        }
                    }

                    QueueItem transportingItem = null;
                    try
                    {
                        // A new linked source is created for each item, and the finally below
                        // disposes it, so no token outlives its item.
                        _itemTransportingCancellation = CancellationTokenSource.CreateLinkedTokenSource(transportingCancellation);

                        // Waits with the item token, so Suspend or a stop can interrupt the wait
                        // for an item. transportingItem is still null at that point, so nothing is
                        // returned to the queue.
                        transportingItem = await QueueItemsProvider.GetItemForTransport(_itemTransportingCancellation.Token);

                        Logger.LogInformation($"Started transporting screenshot '{transportingItem.Screenshot.ScreenshotId}'");
                        CurrentState = TransportingState.Working;

                        // A missing results file makes BuildTransportingData fail. The item is
                        // then marked skipped and reported, and scheduling is not attempted.
                        // Otherwise the item and its file are passed to the service to schedule.
                        result = await Result.Success()
                                             .Then(() => BuildTransportingData(transportingItem)
                                                             .IfFailure((error, exception) =>
                                                              {
                                                                  MarkItemSkipped(transportingItem);
                                                                  EventsListener.OnQueueSkippedScreenshotTransport(transportingItem);
                                                              })
                                                             .Then(transportingItemData => _transportingService.ScheduleItemTransport(transportingItemData, _itemTransportingCancellation.Token)));


                        if (result.IsSuccess)
                        {
                            Logger.LogInformation($"Screenshot '{transportingItem.Screenshot.ScreenshotId}' was scheduled to transport");
                            transportingItem = null; // handled: a suspend or stop during the wait must not queue it again
                            await Task.Delay(WaitWhenItemTransported, _itemTransportingCancellation.Token);
                        }
                        else
                        {
                            Logger.LogResultError($"Failed to schedule screenshot '{transportingItem.Screenshot.ScreenshotId}' transporting", result);
                            // Cleared here too: a refused item, including one already marked
                            // skipped, must not go back into the queue if the delay below is
                            // cancelled.
                            transportingItem = null;
                            await Task.Delay(WaitWhenItemTransportFailed, _itemTransportingCancellation.Token);
                        }

                    }
                    catch (TaskCanceledException)
                    {
                        // Reached by cancellation from Suspend or a stop, and not counted as a
                        // failure. An item still held was interrupted before scheduling finished,
                        // so it goes back to the queue for a later attempt. The loop then goes
                        // round again, and on a stop the cancellation check above ends it.
                        if (transportingItem != null)
                        {
                            Logger.LogInformation($"Item transporting cancelled, screenshot '{transportingItem.Screenshot.ScreenshotId}'");
                            QueueItemsProvider.ReturnItemToTransportingQueue(transportingItem);
                        }
                        else
                        {
                            Logger.LogInformation($"Item transporting cancelled");
                        }
                    }
                    catch (Exception e)
                    {
                        // Any other exception counts as one consecutive failure. The item is not
                        // returned to the queue, and the loop carries on to the limit check.
                        ++_totalConsecutiveItemsTransportingFails;

                        if (transportingItem != null)
                        {
                            Logger.LogError(e, $"Item transporting failed, screenshot '{transportingItem.Screenshot.ScreenshotId}'");
                        }
                        else
                        {
                            Logger.LogError(e, $"Item transporting failed");
                        }
                    }
                    finally
                    {
                        // Disposed and set to null under the lock, so Suspend either cancels a
                        // live source or sees null.
                        lock (_itemTransportingCancellationLock)
                            DisposeHelper.DisposeAndCleanupField(ref _itemTransportingCancellation);
                    }
                }
            }
            catch (StopTransportingException)
            {
                Logger.LogInformation($"Items transporting stopped...");
            }
            catch (Exception ex)
            {
                // Any other exception also ends the loop; it is logged instead of faulting the
                // loop task.
                Logger.LogError(ex, $"Unknown transporting exception. Items transporting stopped...");
            }

            // Reached on every exit, which Suspend's spin relies on when the loop ends instead of
            // parking.
            CurrentState = TransportingState.Stopped;
        }

        /// <summary>
        /// Pairs the item with its stored results file; a missing file gives a failure result
        /// rather than an exception.
        /// </summary>
        private Result<TransportingData> BuildTransportingData(QueueItem transportingItem)
        {
            var resultsFile = DataStorageProvider.GetProcessingResults(transportingItem);
            if (resultsFile.IsNothing)
                return Result.Failure<TransportingData>("Results file not found");

            var transportingItemData = new TransportingData(transportingItem, resultsFile.Value);
            return transportingItemData.AsResult();
        }

        /// <summary>
        /// Records the screenshot as transported in queue storage, then removes its local results
        /// only when DeleteLocalAfterUpload is set.
        /// </summary>
        private Result MarkItemTransported(QueueItem queueItem)
        {
            return Result.Success()
                               .Then(() =>
                               {
                                   return QueueStorageProvider.SetScreenshotTransported(queueItem.Screenshot)
                                                              .IfSuccess(() =>
                                                               {
                                                                   Logger.LogInformation($"Processing results for screenshot '{queueItem.Screenshot.ScreenshotId}' marked as finished transporting.");
                                                               });
                               })
                               .Then(() =>
                               {
                                   if (!Settings.DataUpload.DeleteLocalAfterUpload)
                                       return Result.Success();

                                   return DataStorageProvider.RemoveProcessingResults(queueItem)
                                                             .IfSuccess(() =>
                                                              {
                                                                  Logger.LogInformation($"Processing results for screenshot '{queueItem.Screenshot.ScreenshotId}' removed from local storage");
                                                              });
                               });
        }

        /// <summary>
        /// Records the screenshot as skipped in queue storage, then removes its results depending
        /// on DeleteSkippedData. Both callers ignore the returned result.
        /// </summary>
        private Result MarkItemSkipped(QueueItem queueItem)
        {
            return Result.Success()
                               .Then(() =>
                               {
                                   return QueueStorageProvider.SetScreenshotSkippedTransport(queueItem.Screenshot)
                                                              .IfSuccess(() =>
                                                               {
                                                                   Logger.LogInformation($"Processing results for screenshot '{queueItem.Screenshot.ScreenshotId}' marked as skipped transporting.");
                                                               });
                               })
                               .Then(() =>
                               {
                                   // not uploaded: its results stay unless skipped data is to be deleted
                                   if (!Settings.DeleteSkippedData)
                                       return Result.Success();

                                   return DataStorageProvider.RemoveProcessingResults(queueItem)
                                                             .IfSuccess(() =>
                                                              {
                                                                  Logger.LogInformation($"Processing results for screenshot '{queueItem.Screenshot.ScreenshotId}' removed from local storage");
                                                              });
                               });
        }

        #region ITransportingService.IEventsListener

        public void OnTransportingAlertDismiss(QueueAlertCode alertCode)
        {
            EventsListener.OnQueueAlertDismiss(alertCode);
        }

        public void OnTransportingAlert(QueueAlert alert)
        {
            EventsListener.OnQueueAlert(alert);
        }

        /// <summary>
        /// Declared async void, so the service's call does not wait for the stop to finish. The
        /// error reaches the listener before the loop is cancelled.
        /// </summary>
        public async void OnTransportingError(QueueError error)
        {
            EventsListener.OnQueueError(error);
            await StopAsync();
        }

        /// <summary>
        /// Final outcome from the service for one item. Success marks it transported and resets the
        /// failure count to zero; failure marks it skipped and adds one, so a run of refused
        /// uploads eventually stops the loop at its limit check. A failure to finalize is only
        /// logged and does not change the count.
        /// </summary>
        public void OnItemTransportingFinished(TransportingData transportingData, Result transportingResult)
        {
            var queueItem = transportingData.Item;
            if (transportingResult.IsSuccess)
            {
                MarkItemTransported(queueItem)
                    .IfSuccess(() =>
                     {
                         Logger.LogInformation($"Finished transporting processing results for screenshot '{queueItem.Screenshot.ScreenshotId}'");
                     }).IfFailure((error, ex) =>
                     {
                         Logger.LogInformation($"Failed to finalize processing results transporting for screenshot '{queueItem.Screenshot.ScreenshotId}'");
                     });

                EventsListener.OnQueueTransportedScreenshot(queueItem);

                _totalConsecutiveItemsTransportingFails = 0;
            }
            else
            {
                MarkItemSkipped(queueItem);
                EventsListener.OnQueueSkippedScreenshotTransport(queueItem);
                _totalConsecutiveItemsTransportingFails++;
            }
        }

        /// <summary>
        /// Mirrors service states into CurrentState, which notifies the listener only on a change;
        /// an unknown value throws back to the service.
        /// </summary>
        public void OnStateChanged(ITransportingService.State state)
        {
            switch (state)
            {
                case ITransportingService.State.Working:
                    CurrentState = TransportingState.Working;
                    break;
                case ITransportingService.State.Suspended:
                    CurrentState = TransportingState.Suspended;
                    break;
                case ITransportingService.State.Reconnecting:
                    CurrentState = TransportingState.Reconnecting;
                    break;
                case ITransportingService.State.Stopped:
                    CurrentState = TransportingState.Stopped;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(state), state, null);
            }
        }

        /// <summary>
        /// Asks the service to reconnect; does nothing when no service was set up.
        /// </summary>
        public void ResumeUploading()
        {
            _transportingService?.ReconnectRequest();
        }

        #endregion

        /// <summary>
        /// Private signal used only inside DoTransporting to leave the loop through its own catch,
        /// which logs an ordinary stop.
        /// </summary>
        private class StopTransportingException : Exception
        {
            public StopTransportingException() : base()
            { }
        }
    }
}
