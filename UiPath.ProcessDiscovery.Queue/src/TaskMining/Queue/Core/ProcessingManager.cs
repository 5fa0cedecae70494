/*
 * Runs one background loop that takes screenshot queue items one at a time, waits until each is
 * old enough, passes it to the processing service and then records it as processed, which sends it
 * on to transporting, or as skipped. Start launches the loop and AddNewItem feeds storage and the
 * item provider while the loop is active. Suspend and Resume gate the loop through a manual-reset
 * event, and StopAsync cancels the loop and waits for it. The loop and the public methods share
 * CurrentState and the per-item cancellation source, and each change of state is reported to the
 * events listener. Consecutive failures are counted, and the loop stops when they reach a
 * configured limit.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Nito.AsyncEx;
using TaskMining.Common;
using TaskMining.Common.Extensions;
using TaskMining.Common.Helpers;
using UiPath.ProcessDiscovery.Queue;
using UiPath.ProcessDiscovery.Queue.Communication.Status.Models;
using UiPath.ProcessDiscovery.Queue.DataProcessing;
using UiPath.ProcessDiscovery.Queue.Exceptions;
using UiPath.ProcessDiscovery.Queue.Helpers;
using UiPath.ProcessDiscovery.Queue.Interfaces.Enums;
using UiPath.ProcessDiscovery.Queue.Settings;
using UiPath.ProcessDiscovery.Queue.Storage;

namespace TaskMining.Queue.Core
{
    public class ProcessingManager : IProcessingController
    {
        /// <summary>
        /// These callbacks are invoked from whichever thread changes the state or handles the item,
        /// usually the loop's long-running thread, so a slow callback delays the loop.
        /// </summary>
        public interface IEventsListener
        {
            void OnQueueStatusChanged(ProcessingState newStatus);
            void OnQueueError(QueueError queueError);
            void OnQueueSkippedScreenshotProcessing(QueueItem queueItem);
            void OnQueueProcessedScreenshot(QueueItem queueItem);
        }

        public readonly IProcessingService ProcessingService;
        public readonly IDataStorageProvider DataStorageProvider;
        public readonly IEventsListener EventsListener;
        public readonly ILogger<ProcessingManager> Logger;
        public readonly IQueueItemsProvider QueueItemsProvider;
        public readonly IQueueStorageProvider QueueStorageProvider;
        public readonly IQueueSettings Settings;

        /// <summary>
        /// Volatile because the loop thread writes it while Suspend's spin and AddNewItem read it
        /// from other threads.
        /// </summary>
        private volatile ProcessingState _currentState;
        public ProcessingState CurrentState
        {
            get { return _currentState; }
            // The listener is notified only on a real change, so the loop can reassign
            // AwaitingData on every pass without raising duplicate events.
            set
            {
                if (_currentState == value)
                {
                    return;
                }

                _currentState = value;
                EventsListener.OnQueueStatusChanged(_currentState);
            }
        }

        private Task? _processingTask;
        private CancellationTokenSource? _processingCancellation;

        /// <summary>
        /// Recreated for each item and linked to the loop's token, so Suspend can cancel just the
        /// current fetch, delay or processing call, and a stop cancels it through the link.
        /// </summary>
        private CancellationTokenSource? _itemProcessingCancellation;
        private readonly object _itemProcessingCancellationLock = new object();

        /// <summary>
        /// Starts set, so the loop runs until Suspend resets it and Resume sets it again.
        /// </summary>
        private readonly AsyncManualResetEvent _processingSuspend = new AsyncManualResetEvent(true);

        public ProcessingManager(IProcessingService processingService, IQueueStorageProvider queueStorageProvider,
            IQueueItemsProvider queueItemsProvider, IDataStorageProvider dataStorageProvider,
            IEventsListener eventsListener, IQueueSettings settings,
            ILogger<ProcessingManager> logger)
        {
            ProcessingService = processingService;
            EventsListener = eventsListener;
            Settings = settings;
            QueueStorageProvider = queueStorageProvider;
            QueueItemsProvider = queueItemsProvider;
            DataStorageProvider = dataStorageProvider;
            Logger = logger;
        }

        /// <summary>
        /// Scheduling runs only after the state check, so screenshots that arrive while the queue
        /// is suspended or stopped, or before the loop has set AwaitingData, are rejected instead
        /// of queued.
        /// </summary>
        public Task<Result> AddNewItem(string screenshotId, DateTime captured)
        {
            return Result.Try(
                () => EnsureQueueProcessingItems()
                    .Then(() => ScheduleItemToProcessing(screenshotId, captured)),
                "Error occurred when scheduling item processing");
        }

        internal Result ScheduleItemToProcessing(string screenshotId, DateTime captured)
        {
            // If storage reports the screenshot as not added, nothing goes to the item provider
            // and the call still returns success.
            var result = QueueStorageProvider.TryAddScreenshot(screenshotId, captured);
            if (!result.IsSuccess)
            {
                return Result.Failure(result.Error, result.Exception);
            }

            if (result.Value.IsAdded)
            {
                Screenshot screenshot = result.Value.Screenshot;
                QueueItemsProvider.AddNewItem(screenshot);

                Logger.LogInformation($"Added a new {screenshot.ScreenshotId} screenshot to the queue.");
            }

            return Result.Success();
        }

        internal Result EnsureQueueProcessingItems()
        {
            // Suspended counts as not running here, as does any state the field holds before the
            // loop's first assignment.
            if (CurrentState != ProcessingState.AwaitingData && CurrentState != ProcessingState.ProcessingData)
            {
                return Result.Failure("Queue stopped, items processing not working.");
            }

            return Result.Success();
        }

        /// <summary>
        /// Blocks the caller with no timeout until the loop reports Suspended or Stopped; from any
        /// other state it returns at once and changes nothing.
        /// </summary>
        public void Suspend()
        {
            switch (CurrentState)
            {
                case ProcessingState.ProcessingData:
                case ProcessingState.AwaitingData:
                    // reset first: the cancelled loop must find the suspend set, or it waits for an item again
                    _processingSuspend.Reset();

                    // The lock keeps this cancel from racing the loop's finally block, which
                    // disposes the same field. Cancelling interrupts the fetch, the age delay, the
                    // processing or the post-item pause, and the next pass then finds the event
                    // reset and switches to Suspended.
                    lock (_itemProcessingCancellationLock)
                        _itemProcessingCancellation?.Cancel();
                    break;
                default:
                    return;
            }

            SpinWait.SpinUntil(CheckIsSuspended);
        }

        private bool CheckIsSuspended()
        {
            // a loop that ended (too many failures, a stop) never suspends
            return _currentState == ProcessingState.Suspended || _currentState == ProcessingState.Stopped;
        }

        /// <summary>
        /// Releases the loop's wait, which then restores the state it held before suspending; if
        /// the queue is not suspended the event is already set and nothing changes.
        /// </summary>
        public void Resume()
        {
            _processingSuspend.Set();
        }

        internal async Task DoProcessing(CancellationToken processingCancellation)
        {
            Logger.LogInformation("Queue started processing items...");

            try
            {
                CurrentState = ProcessingState.AwaitingData;

                // Counts consecutive failed items: a success resets it, and cancellations leave it
                // unchanged.
                var maxNumberOfFailedScreenshots = Settings.MaxNumberOfConsecutiveFailedSteps;
                var numberOfFailedScreenshots = 0;

                QueueItem? currentItem = null;

                while (true)
                {
                    // Saved so that after a resume the listener sees the earlier state again
                    // before the next assignment below overwrites it.
                    var oldState = CurrentState;
                    if (!_processingSuspend.IsSet)
                    {
                        CurrentState = ProcessingState.Suspended;
                    }

                    await _processingSuspend.WaitAsync(processingCancellation);

                    CurrentState = oldState;

                    // Covers a stop that is requested while the event is set; the private
                    // exception carries the stop out to the outer handler.
                    if (processingCancellation.IsCancellationRequested)
                    {
                        throw new StopProcessingException();
                    }

                    // Checked before each fetch, so the loop ends on the pass after the failure
                    // that reaches the limit. With a limit of 3, the third consecutive failure
                    // stops it on the next pass, and a limit of 0 stops it before any item is
                    // taken.
                    if (numberOfFailedScreenshots >= maxNumberOfFailedScreenshots)
                    {
                        Logger.LogError("Too much consecutive failed screenshots, queue stopping...");
                        EventsListener.OnQueueError(QueueError.FromMessage(QueueErrorCode.TooManyFilesSkipped,
                            "Too much consecutive failed screenshots, queue stopping..."));

                        throw new StopProcessingException();
                    }

                    currentItem = null;

                    try
                    {
                        CurrentState = ProcessingState.AwaitingData;
                        // A new linked source is created on each pass, because the finally block
                        // disposes the previous one.
                        _itemProcessingCancellation =
                            CancellationTokenSource.CreateLinkedTokenSource(processingCancellation);

                        currentItem = await QueueItemsProvider.GetItemToProcessing(_itemProcessingCancellation.Token);

                        // Logged only while a failure streak is under way and still below the
                        // limit.
                        if (numberOfFailedScreenshots > 0 &&
                            numberOfFailedScreenshots < maxNumberOfFailedScreenshots)
                        {
                            Logger.LogError($"Total consecutive failed screenshots {numberOfFailedScreenshots} of " +
                                            $"{maxNumberOfFailedScreenshots} max allowed");
                        }

                        // Items younger than TimeBeforeStartProcessing wait out the rest of that
                        // time: with a 10 s setting and an item captured 4 s ago, the delay is 6
                        // s, and an age equal to the setting gives a zero delay. The delay uses
                        // the item token, so a suspend or stop here returns the item to the queue.
                        var queueItemAge = QueueDateHelper.GetCurrentDateTime() - currentItem.Screenshot.CapturedAt;
                        if (queueItemAge <= Settings.TimeBeforeStartProcessing)
                        {
                            var timeToWait = Settings.TimeBeforeStartProcessing - queueItemAge;
                            await Task.Delay(timeToWait, _itemProcessingCancellation.Token);
                        }

                        Logger.LogInformation($"Started processing screenshot '{currentItem.Screenshot.ScreenshotId}'");

                        CurrentState = ProcessingState.ProcessingData;
                        Result result = await ProcessingService.ProcessItemAsync(currentItem,
                            _itemProcessingCancellation.Token);
                        if (result.IsSuccess)
                        {
                            Logger.LogInformation($"Finished processing screenshot '{currentItem.Screenshot.ScreenshotId}'");

                            // prepare data for syncing, but keep it locally
                            MarkItemProcessed(currentItem);

                            numberOfFailedScreenshots = 0;

                            EventsListener.OnQueueProcessedScreenshot(currentItem);
                            currentItem = null; // handled: a suspend or stop during the wait must not queue it again

                            // Cancelling this pause returns nothing to the queue, because
                            // currentItem is already null.
                            await Task.Delay(WaitWhenItemProcessed, _itemProcessingCancellation.Token);
                        }
                        else
                        {
                            Logger.LogResultError(
                                $"Failed processing screenshot '{currentItem.Screenshot.ScreenshotId}'.", result);

                            // A failed result counts toward the limit, and the item is not
                            // retried.
                            MarkItemSkipped(currentItem);

                            numberOfFailedScreenshots++;

                            EventsListener.OnQueueSkippedScreenshotProcessing(currentItem);
                            currentItem = null;

                            await Task.Delay(WaitWhenItemProcessingFailed, _itemProcessingCancellation.Token);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // returning to storage in processing from here, because it can happen as well 
                        // when service is stopped during queue delay wait
                        if (currentItem != null)
                        {
                            Logger.LogInformation($"Item processing cancelled, screenshot " +
                                                  $"'{currentItem.Screenshot.ScreenshotId}'");
                            // Only items that were fetched but not finished come back here;
                            // handled items were nulled, and a cancelled fetch leaves currentItem
                            // null. Cancellations do not count as failures.
                            QueueItemsProvider.ReturnItemToProcessingQueue(currentItem);
                        }
                        else
                        {
                            Logger.LogInformation("Item processing cancelled");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Unexpected exceptions count as failures. An exception thrown by
                        // MarkItemProcessed also lands here with currentItem still set, so that
                        // item is then marked skipped.
                        numberOfFailedScreenshots++;

                        if (currentItem != null)
                        {
                            Logger.LogError(ex, $"Item processing failed, screenshot " +
                                                $"'{currentItem.Screenshot.ScreenshotId}'");

                            // a failed item: skipped as one whose processing result failed
                            MarkItemSkipped(currentItem);
                            EventsListener.OnQueueSkippedScreenshotProcessing(currentItem);
                        }
                        else
                        {
                            Logger.LogError(ex, "Item processing failed");
                        }
                    }
                    finally
                    {
                        // Uses the same lock as Suspend, so the field is never cancelled and
                        // disposed at the same moment.
                        lock (_itemProcessingCancellationLock)
                            DisposeHelper.DisposeAndCleanupField(ref _itemProcessingCancellation);
                    }
                }
            }
            catch (QueueException queueException)
            {
                // A QueueException that escapes the item handling is forwarded to the listener
                // before the loop ends.
                EventsListener.OnQueueError(QueueError.FromException(queueException));

                Logger.LogInformation("Items processing stopped...");
            }
            catch (StopProcessingException)
            {
                // this is an excepted exception, which is used only to check for cancellation and stop
                Logger.LogInformation("Items processing stopped...");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Unknown processing exception. Items processing stopped...");
            }

            // Reached after each of the catches, which ends a pending Suspend spin and lets
            // StopAsync see Stopped.
            CurrentState = ProcessingState.Stopped;
        }

        internal static readonly TimeSpan WaitWhenNoItemToProcess = TimeSpan.FromMilliseconds(QueueConstants.WaitWhenNoItemToProcessMs);
        /// <summary>
        /// Pauses after a processed or a failed item; both are cancellable through the item token.
        /// </summary>
        internal static readonly TimeSpan WaitWhenItemProcessed = TimeSpan.FromMilliseconds(QueueConstants.WaitAfterItemProcessedMs);
        internal static readonly TimeSpan WaitWhenItemProcessingFailed = TimeSpan.FromMilliseconds(QueueConstants.WaitAfterItemProcessingFailedMs);

        /// <summary>
        /// Private, so only the loop throws it; it carries the stop and limit exits out to the
        /// outer handler, which raises no error event for it.
        /// </summary>
        private class StopProcessingException : Exception
        {
        }

        /// <summary>
        /// The metadata size is used only when it is stored as a boxed ulong. Any other stored
        /// type, such as an int, falls back to measuring the client events input file, or to 0 with
        /// a warning when that file is absent.
        /// </summary>
        internal void MarkItemProcessed(QueueItem queueItem)
        {
            var totalBytes = queueItem.GetMetadata(KnownMetadata.ScreenshotSize);
            if (totalBytes is ulong totalBytesValue)
            {
                QueueStorageProvider.SetScreenshotProcessed(queueItem.Screenshot, totalBytesValue);
            }
            else
            {
                using var context = new ProcessingContext(queueItem, Settings);
                var file = context.GetInputFile(KnownFiles.ClientEvents);
                if (file != null)
                {
                    using var stream = file.GetStream();

                    totalBytesValue = (ulong)stream.Length;
                }
                else
                {
                    Logger.LogWarning($"Screenshot '{queueItem.Screenshot.ScreenshotId}' doesn't have processing " +
                                      $"results actually.");
                    totalBytesValue = 0;
                }

                QueueStorageProvider.SetScreenshotProcessed(queueItem.Screenshot, totalBytesValue);
            }

            Logger.LogInformation($"Screenshot '{queueItem.Screenshot.ScreenshotId}' marked as finished processing.");

            // Storage is marked processed before the item moves to transporting, and stage data is
            // removed last, after the file length was read.
            QueueItemsProvider.MoveToTransporting(queueItem);

            if (Settings.DeleteProcessedData)
            {
                DataStorageProvider.RemoveStagesData(queueItem);
            }
        }


        internal void MarkItemSkipped(QueueItem queueItem)
        {
            // Storage is marked first, and the data is then deleted or moved to the skipped folder
            // depending on DeleteSkippedData.
            QueueStorageProvider.SetScreenshotSkippedProcessing(queueItem.Screenshot);

            Logger.LogInformation($"Screenshot '{queueItem.Screenshot.ScreenshotId}' marked as skipped.");

            if (Settings.DeleteSkippedData)
            {
                DataStorageProvider.RemoveStagesData(queueItem);
            }
            else
            {
                DataStorageProvider.MoveActionDataToSkippedFolder(queueItem);
            }
        }

        public Result Initialize()
        {
            Logger.LogInformation("Initializing processing queue...");

            return Result.Success()
                .Then(() => ProcessingService.Initialize());
        }

        /// <summary>
        /// Contains no await, so it completes synchronously. It sets no state itself, so AddNewItem
        /// succeeds only once the loop thread has set AwaitingData.
        /// </summary>
        public async Task<Result> Start()
        {
            Logger.LogInformation("Starting processing queue...");

            return Result.Try(() =>
            {
                var cts = new CancellationTokenSource();

                // StartNew with an async delegate yields a task of a task; Unwrap makes
                // _processingTask track the whole loop rather than its first await, which
                // StopAsync depends on. LongRunning gives the loop a dedicated thread.
                _processingTask = Task.Factory.StartNew(() => DoProcessing(cts.Token),
                    cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
                _processingCancellation = cts;

                return Result.Success();
            }, "Failed to start processing queue")
                .IfSuccess(() =>
                {
                    Logger.LogInformation("Done starting processing queue...");
                });
        }

        public async Task<Result> StopAsync()
        {
            Logger.LogInformation("Stopping processing queue...");

            return await Result.Try(async () =>
                {
                    // A loop that has already ended needs no cancel.
                    if (CurrentState == ProcessingState.Stopped)
                    {
                        // it is already stopped, all done
                        return Result.Success();
                    }

                    // Cancelling this source also cancels the linked item source, so an item in
                    // flight is returned to the queue before the loop exits.
                    _processingCancellation!.Cancel();

                    // let's wait for max 30s until processing task stops
                    var delay = TimeSpan.FromSeconds(30);
                    var delayTask = Task.Delay(delay);
                    // WhenAny returns whichever task finishes first; on timeout a failure is
                    // reported, but the loop task is left running.
                    if (await Task.WhenAny(delayTask, _processingTask!) == delayTask)
                    {
                        return Result.Failure($"Processing task non stopped for {delay.TotalSeconds}s after stop request");
                    }

                    if (_processingTask!.IsFaulted)
                    {
                        return Result.Failure("Processing task was stopped with error", _processingTask.Exception);
                    }

                    return Result.Success();
                }, "Failed to stop processing queue")
                .IfSuccess(() =>
                {
                    Logger.LogInformation("Done stopping processing queue...");
                })
                .IfFailure((error, exception) =>
                {
                    Logger.LogResultError(
                        "Failed to normally stop processing queue",
                        error,
                        exception);
                });
        }
    }
}
