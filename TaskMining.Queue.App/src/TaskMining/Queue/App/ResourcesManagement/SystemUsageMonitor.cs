/*
 * Samples user activity every five seconds and sorts it into a UserInteractionState, using the
 * time since the last user input and the total CPU load. Initialize must succeed first: it opens
 * the CPU counter and measures the first state. Start then runs the sampling loop on a background
 * task. The event fires only when the state changes, on that background task's thread. Dispose
 * stops the loop by cancelling it and releases the counter.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TaskMining.Common;
using TaskMining.Common.Extensions;
using UiPath.ProcessDiscovery.Queue.ResourcesManagement;

namespace TaskMining.Queue.App.ResourcesManagement
{
    internal class SystemUsageMonitor : IDisposable
    {
        /// <summary>
        /// Time between two samples in the monitoring loop.
        /// </summary>
        private static readonly TimeSpan SamplingInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// With no input for at least this long, the user counts as idle whatever the CPU load is.
        /// </summary>
        private static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(1);

        private readonly ILogger<SystemUsageMonitor> _logger;
        private readonly CancellationTokenSource _monitoringCancellation = new CancellationTokenSource();
        private PerformanceCounter _cpuLoadCounter;
        /// <summary>
        /// volatile because the monitoring task writes this field while other threads read
        /// CurrentState.
        /// </summary>
        private volatile UserInteractionState _currentState;

        public SystemUsageMonitor(ILogger<SystemUsageMonitor> logger)
        {
            _logger = logger;
        }

        public event EventHandler<UserInteractionEventArgs> UserInteractionChanged;

        public UserInteractionState CurrentState => _currentState;

        public Result Initialize()
        {
            return Result.Try(() =>
                {
                    _cpuLoadCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
                    // A performance counter's first NextValue() call has no earlier sample to
                    // compare with, so this call primes the counter and the next reading is
                    // meaningful.
                    _cpuLoadCounter.NextValue();
                }, "Failed to open the CPU load counter.")
                .Then(MeasureState)
                .IfSuccess(state => _currentState = state);
        }

        public Task<Result> Start()
        {
            return Result.Try(() =>
            {
                // The task is not awaited, so Start returns at once and the loop ends only when
                // _monitoringCancellation is cancelled.
                Task.Run(() => MonitorAsync(_monitoringCancellation.Token));
            }, "Failed to start system usage monitoring.");
        }

        private async Task MonitorAsync(CancellationToken cancellation)
        {
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    // Dispose cancels this delay, which ends the loop.
                    await Task.Delay(SamplingInterval, cancellation);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // A failed measurement is logged and the loop keeps going; the current state stays
                // as it was.
                MeasureState()
                    .IfSuccess(UpdateState)
                    .IfFailure((error, exception) =>
                        _logger.LogResultError("Failed to measure system usage", error, exception));
            }
        }

        private void UpdateState(UserInteractionState state)
        {
            // Repeated samples with the same state raise no event.
            if (state == _currentState)
            {
                return;
            }

            _logger.LogInformation($"User interaction changed: {_currentState} -> {state}");
            _currentState = state;
            UserInteractionChanged?.Invoke(this, new UserInteractionEventArgs(state));
        }

        private Result<UserInteractionState> MeasureState()
        {
            // The difference is taken against DateTime.UtcNow, so GetLastInputDate must return
            // UTC. The CPU counter reads total processor time, which includes this application's
            // own processing.
            return Result.Try(() => LastInputInfoChecker.GetLastInputDate(), "Failed to get the last user input.")
                .Then(lastInputDate => Result.Success(Classify(DateTime.UtcNow - lastInputDate, _cpuLoadCounter.NextValue())));
        }

        /// <summary>
        /// Bands are 20 points wide. For example, 30 seconds since input at 45% CPU gives
        /// UserLoadLevel3, 85% gives UserLoadLevel5, and 90 seconds since input at any load gives
        /// Idle.
        /// </summary>
        private static UserInteractionState Classify(TimeSpan timeSinceLastInput, float cpuLoadPercent)
        {
            if (timeSinceLastInput >= IdleTimeout)
            {
                return UserInteractionState.Idle;
            }

            if (cpuLoadPercent < 20)
            {
                return UserInteractionState.UserLoadLevel1;
            }

            if (cpuLoadPercent < 40)
            {
                return UserInteractionState.UserLoadLevel2;
            }

            if (cpuLoadPercent < 60)
            {
                return UserInteractionState.UserLoadLevel3;
            }

            return cpuLoadPercent < 80 ? UserInteractionState.UserLoadLevel4 : UserInteractionState.UserLoadLevel5;
        }

        public void Dispose()
        {
            _monitoringCancellation.Cancel();
            _monitoringCancellation.Dispose();
            _cpuLoadCounter?.Dispose();
        }
    }
}
