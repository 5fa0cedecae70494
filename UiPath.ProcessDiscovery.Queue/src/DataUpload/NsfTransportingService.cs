/*
 * Delivers items by copying each file into an archiving directory under a shared folder. Start
 * fails on an unreachable folder unless intermittent access is allowed. Each scheduled item gets a
 * bounded number of copy attempts. When the folder is unreachable and intermittent access is on,
 * the service suspends and polls at the intervals from TransportingConstants, reporting state
 * changes and an alert, until access returns; ReconnectRequest ends a wait early. After the
 * attempts, metadata logs are synced and the listener learns the item's outcome.
 */
using System;
using System.IO.Abstractions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Nito.AsyncEx;
using TaskMining.Common;
using TaskMining.Common.Extensions;
using UiPath.ProcessDiscovery.Queue.Communication.Status.Models;
using UiPath.ProcessDiscovery.Queue.Exceptions;
using UiPath.ProcessDiscovery.Queue.Extensions;
using UiPath.ProcessDiscovery.Queue.Settings;

namespace UiPath.ProcessDiscovery.Queue.DataUpload
{
    internal class NsfTransportingService : ITransportingService
    {
        /// <summary>
        /// Reset before each wait, so only a signal that arrives after the reset cuts that wait
        /// short.
        /// </summary>
        private readonly AsyncManualResetEvent _reconnectingWaiter = new AsyncManualResetEvent();

        private readonly NetworkSharedFolderDataUpload _configuration;

        private readonly IQueueSettings _settings;

        private readonly IDataStorageProvider _dataStorageProvider;

        private readonly ILogger<NsfTransportingService> _logger;

        /// <summary>
        /// At least 1, even when the configured value is 0 or negative, so every item gets one copy
        /// attempt and result is always assigned.
        /// </summary>
        private readonly int _maxFileUploadAttempts;

        /// <summary>
        /// Starts at the enum default, Working.
        /// </summary>
        private ITransportingService.State _currentState;

        /// <summary>
        /// Set by Start. ScheduleItemTransport and the access wait call it without a null check, so
        /// Start must run first.
        /// </summary>
        private ITransportingService.IEventsListener _listener;

        public NsfTransportingService(NetworkSharedFolderDataUpload configuration, IQueueSettings settings, ILoggerFactory loggerFactory)
        {
            _configuration = configuration;
            _settings = settings;
            _logger = loggerFactory.CreateLogger<NsfTransportingService>();
            _dataStorageProvider = new DataStorageProvider(settings, loggerFactory.CreateLogger<DataStorageProvider>());
            _maxFileUploadAttempts = Math.Max(1, configuration.MaxFileUploadAttempts);
        }

        public ITransportingService.State CurrentState
        {
            get
            {
                return _currentState;
            }
            private set
            {
                // Assigning the current state again is ignored, so the listener hears only real
                // transitions; the null-conditional call allows changes before a listener exists.
                if (_currentState == value)
                {
                    return;
                }
                _currentState = value;
                _listener?.OnStateChanged(_currentState);
            }
        }

        public Result Initialize()
        {
            return Result.Success();
        }

        public Task<Result> Start(ITransportingService.IEventsListener listener, CancellationToken cancellation = default)
        {
            _listener = listener;
            // With intermittent access allowed, an unreachable folder does not fail Start; items
            // wait for it instead.
            if (!_configuration.SharedFolderIntermittentAccess && !IsArchivingFolderAccessible())
            {
                return Result.Failure($"Archiving folder '{_configuration.SharedFolder?.FullName}' not found");
            }

            _logger.LogInformation($"Transporting results to archiving folder '{_configuration.SharedFolder.FullName}'");
            return Result.Success();
        }

        public async Task<Result> ScheduleItemTransport(TransportingData item, CancellationToken schedulingCancellation = default)
        {
            Result result = default;
            // An access wait happens inside the current attempt and does not use up an extra one.
            for (var attempt = 1; attempt <= _maxFileUploadAttempts; attempt++)
            {
                if (!IsArchivingFolderAccessible())
                {
                    var accessResult = await WaitArchivingFolderAccessible(schedulingCancellation);
                    // The wait returns a failure only when intermittent access is off. The item
                    // then ends at once: the listener gets an error but no
                    // OnItemTransportingFinished, and the failure is returned.
                    if (accessResult.IsFailure)
                    {
                        _listener.OnTransportingError(QueueError.FromMessage(QueueErrorCode.ArchivingFolderPathNotFound, accessResult.Error));
                        return accessResult;
                    }
                }

                // CopyTo with overwrite set replaces a file of the same name, so a repeated item
                // does not fail on an existing copy.
                result = Result.Try(() => CopyToArchivingFolder(item), $"Failed to copy '{item.File.Name}' to archiving folder");
                if (result.IsSuccess)
                {
                    break;
                }

                // For example, with 3 attempts and every copy failing, attempts 1 of 3 through 3
                // of 3 are logged and result keeps the last failure.
                _logger.LogResultError($"Item '{item.Id}' transporting attempt ({attempt} of {_maxFileUploadAttempts}) failed", result);
            }

            // A sync failure is only logged and leaves the item's result unchanged.
            _dataStorageProvider.SyncMetadataLogFolderWithArchiving()
                .IfFailure((error, exception) => _logger.LogResultError("Failed to sync metadata logs with archiving folder", error, exception));

            // The copy outcome reaches the caller through the listener only; from here the method
            // returns success even when every attempt failed.
            _listener.OnItemTransportingFinished(item, result);
            return Result.Success();
        }

        public void ReconnectRequest()
        {
            _logger.LogInformation("Received user signal to force archiving folder accessibility check");
            _reconnectingWaiter.Set();
        }

        private IDirectoryInfo GetArchivingDirectory()
        {
            // Built from the configuration together with the project and user ids in settings.
            return _configuration.GetArchivingDirectory(_settings.ProjectId, _settings.UserId);
        }

        private bool IsArchivingFolderAccessible()
        {
            try
            {
                // Refresh drops cached state so Exists describes the folder as it is now.
                _configuration.SharedFolder.Refresh();
                if (!_configuration.SharedFolder.Exists)
                {
                    return false;
                }

                // Creating the target subfolder is part of the check: any exception from it or
                // from the lookup means not accessible and is logged as a warning.
                GetArchivingDirectory().Create();
                return true;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, $"Archiving folder '{_configuration.SharedFolder.FullName}' not accessible");
                return false;
            }
        }

        private void CopyToArchivingFolder(TransportingData item)
        {
            // The target keeps the item's file name and sits directly in the archiving directory.
            var target = GetArchivingDirectory().GetFile(item.File.Name);
            item.File.CopyTo(target.FullName, true);
            _logger.LogInformation($"Item '{item.Id}' copied to '{target.FullName}'");
        }

        private async Task<Result> WaitArchivingFolderAccessible(CancellationToken cancellation)
        {
            // Without intermittent access there is no waiting, and an unreachable folder fails
            // straight away.
            if (!_configuration.SharedFolderIntermittentAccess)
            {
                return Result.Failure($"Archiving folder '{_configuration.SharedFolder.FullName}' not accessible");
            }

            // The index is incremented before each use, so the first wait uses entry 1 of the
            // interval table and later waits stay on its last entry; with four entries the indexes
            // go 1, 2, 3, 3 and so on.
            var currentWaitDelayIdx = 0;
            // The alert is raised once per outage. The state moves to Reconnecting for each check
            // and back to Suspended while waiting, and the listener sees every change.
            CurrentState = ITransportingService.State.Suspended;
            _listener.OnTransportingAlert(QueueAlert.FromMessage(QueueAlertCode.AiCenterStorageNotAccessible, "Archiving folder not accessible"));
            while (true)
            {
                CurrentState = ITransportingService.State.Reconnecting;
                if (IsArchivingFolderAccessible())
                {
                    _logger.LogInformation("Archiving folder access restored");
                    break;
                }
                CurrentState = ITransportingService.State.Suspended;
                var waitDelaySeconds = TransportingConstants.TransportingAccessCheckIntervalsSeconds[Math.Min(++currentWaitDelayIdx, TransportingConstants.TransportingAccessCheckIntervalsSeconds.Length - 1)];
                _logger.LogInformation($"Archiving folder not accessible, attempt {currentWaitDelayIdx}, next attempt after {waitDelaySeconds}s");
                // The linked source ends the wait when the interval runs out or the caller
                // cancels, whichever comes first; a new one is made for each wait with that wait's
                // interval.
                using var reconnectingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                reconnectingCts.CancelAfter(TimeSpan.FromSeconds(waitDelaySeconds));
                _reconnectingWaiter.Reset();
                try
                {
                    // Timeout cancellations are swallowed so the loop goes on to the next check;
                    // when the caller's token has fired, the filter fails and the exception
                    // propagates.
                    await _reconnectingWaiter.WaitAsync(reconnectingCts.Token);
                }
                catch (TaskCanceledException) when (!cancellation.IsCancellationRequested)
                {
                }
            }
            // The state returns to Working and the alert is dismissed only after a successful
            // check.
            CurrentState = ITransportingService.State.Working;
            _listener.OnTransportingAlertDismiss(QueueAlertCode.AiCenterStorageNotAccessible);
            return Result.Success();
        }
    }
}
