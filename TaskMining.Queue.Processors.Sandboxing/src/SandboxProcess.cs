/*
 * Runs and supervises one child sandbox process for a queue processor. It starts the process with
 * retries, waits for a named-event handshake and then an IPC handshake, sends an init message, and
 * keeps the child alive with a periodic watchdog reset. TryStart, Restart and ResurrectProcess all
 * obtain a process and named-pipe proxy from StartProcessInternal, then hand them to
 * AssignProcess. AssignProcess swaps them in under an async lock and kills and disposes any
 * previous pair. When the current process exits, OnProcessExited drops both and schedules a
 * resurrection. The fields _process, _ipc and _isActive are shared by callers, the timer thread
 * and the Exited handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Nito.AsyncEx;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Layouts;
using NLog.Targets;
using TaskMining.Common;
using TaskMining.Common.Extensions;
using TaskMining.Queue.Processors.Sandboxing.Core.Ipc;
using TaskMining.Queue.Processors.Sandboxing.Core.RemoteMessages;
using TaskMining.Queue.Processors.Sandboxing.Core.ServiceProxies;
using UiPath.CoreIpc;
using UiPath.CoreIpc.NamedPipe;
using UiPath.ProcessDiscovery.Queue.Interfaces;

using LoggerExtensions = Microsoft.Extensions.Logging.LoggerExtensions;

namespace TaskMining.Queue.Processors.Sandboxing.Core
{
    internal class SandboxProcess
    {
        /// <summary>
        /// Upper bound on how long a start attempt blocks waiting for the child to signal the named
        /// event; exceeding it fails that attempt.
        /// </summary>
        private const int HandshakeEventWaitingTimeSeconds = 30;
        /// <summary>
        /// Period of the watchdog timer once a process is assigned.
        /// </summary>
        private const int WatchdogResetIntervalSeconds = 5;

        public readonly string BaseDir;
        public readonly string ProcessorName;
        public readonly string ProcessorType;
        public readonly string LogFile;
        public readonly ILogger Logger;

        /// <summary>
        /// Serialises AssignProcess against OnProcessExited so an exit event never observes a
        /// half-swapped _process/_ipc pair.
        /// </summary>
        private readonly AsyncLock _assignLock = new AsyncLock();
        private Process _process;
        private IProcessorSandboxEndpoints _ipc;
        private bool _isActive;
        /// <summary>
        /// Created disabled (infinite due time and period) and only armed by AssignProcess; it is
        /// never stopped, so the callback itself checks _isActive.
        /// </summary>
        private readonly Timer _watchdogTimer;

        public ProcessorSandbox ProcessorSandbox { get; }

        internal Process Process => _process;

        public SandboxProcess(
            ProcessorSandbox processorSandbox,
            string baseDir,
            string processorName,
            string processorType,
            string logFile,
            ILogger logger)
        {
            ProcessorSandbox = processorSandbox;

            BaseDir = baseDir;
            ProcessorName = processorName;
            ProcessorType = processorType;
            LogFile = logFile;
            Logger = logger;

            var sandboxLogConfig = ConfigureLogger(LogFile);

            // Each pipe client built in StartProcessInternal gets a logger from this factory,
            // named after its pipe, writing into LogFile through the isolated NLog configuration.
            IpcLoggerFactory = LoggerFactory.Create(builder => builder.AddNLog(sandboxLogConfig));

            _watchdogTimer = new Timer(WatchdogCallback, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        public ILoggerFactory IpcLoggerFactory { get; }
        public IProcessorSandboxEndpoints Ipc => _ipc;

        public bool IsActive => _isActive;

        /// <summary>
        /// Success means a child passed every handshake step and is now the active process; on
        /// failure the previous process, if any, is left untouched.
        /// </summary>
        public async Task<Result> TryStart(uint attempts, CancellationToken cancellation)
        {
            var processStartResult = await StartProcessInternal(attempts, cancellation);

            if (processStartResult.IsSuccess)
            {
                var (process, ipcProxy) = processStartResult.Value;
                await AssignProcess(process, ipcProxy, cancellation);
            }

            return processStartResult.AsResult;
        }

        /// <summary>
        /// Used only after an unexpected exit: five attempts with no cancellation; if all fail, the
        /// object stays inactive with no process or channel, and nothing schedules another try.
        /// </summary>
        private async Task ResurrectProcess()
        {
            var resurrectResult = await StartProcessInternal(5, CancellationToken.None);
            if (resurrectResult.IsSuccess)
            {
                var (process, ipcProxy) = resurrectResult.Value;
                await AssignProcess(process, ipcProxy, CancellationToken.None);
                Logger.LogInformation("Process restarted.");
            }
        }

        public async Task<Result> Restart(uint attempts, CancellationToken cancellation)
        {
            Logger.LogInformation("Process restarting...");

            // Cleared first so the watchdog timer stops pinging the channel that is about to be
            // disposed.
            _isActive = false;

            // ReSharper disable SuspiciousTypeConversion.Global
            var process = _process;
            if (process != null)
            {
                try
                {
                    // Unsubscribing before Kill keeps OnProcessExited from treating this
                    // deliberate kill as a crash and scheduling a second, competing resurrection.
                    process.Exited -= OnProcessExited;
                    process.Kill();
                    process.WaitForExit();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, $"Failed to kill sandbox process ({process.Id})");
                }
            }

            var ipc = _ipc;
            if (ipc != null)
            {
                try
                {
                    ((IDisposable)ipc).Dispose();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed to drop ipc channel");
                }
            }

            // Pause before starting again; cancelling the token here throws rather than returning
            // a failed Result.
            await Task.Delay(3000, cancellation);

            var restartResult = await TryStart(attempts, cancellation);
            if (restartResult.IsSuccess)
            {
                Logger.LogInformation("Process restarted.");
            }

            return restartResult;
            // ReSharper restore SuspiciousTypeConversion.Global
        }

        [ExcludeFromCodeCoverage]
        private void WatchdogCallback(object _)
        {
            try
            {
                if (_isActive && _ipc != null)
                {
                    // Runs the remote call on the thread pool so the timer callback returns
                    // without waiting for the child's reply.
                    Task.Run(_ipc.ResetWatchdog);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to send watchdog message");
            }
        }

        /// <summary>
        /// Makes the given pair current, then tears down the previous pair and arms the watchdog.
        /// </summary>
        private async Task AssignProcess(Process process, IProcessorSandboxEndpoints ipc, CancellationToken cancellation)
        {
            // ReSharper disable SuspiciousTypeConversion.Global

            using (await _assignLock.LockAsync(cancellation))
            {
                var oldProcess = _process;
                var oldIpc = _ipc;

                // The new pair is stored before the old process is killed, so when the old
                // process's exit is handled, the sender no longer equals _process and the handler
                // does nothing.
                _process = process;
                _ipc = ipc;

                if (oldProcess != null)
                {
                    try
                    {
                        oldProcess.Exited -= OnProcessExited;
                        oldProcess.Kill();
                        oldProcess.WaitForExit();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, $"Failed to kill sandbox process ({oldProcess.Id})");
                    }
                }

                if (oldIpc != null)
                {
                    try
                    {
                        ((IDisposable)oldIpc).Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "Failed to drop ipc channel");
                    }
                }

                // Exited is only raised when EnableRaisingEvents is true, so both lines are needed
                // for crash detection.
                _process.Exited += OnProcessExited;
                _process.EnableRaisingEvents = true;

                _isActive = true;

                // A zero due time sends the first watchdog reset at once, then every 5 seconds.
                _watchdogTimer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(WatchdogResetIntervalSeconds));
            }

            // ReSharper restore SuspiciousTypeConversion.Global
        }

        [ExcludeFromCodeCoverage]
        private void OnProcessExited(object sender, EventArgs e)
        {
            // a process that a restart or assignment already replaced needs nothing more
            using var assignLock = _assignLock.Lock();
            // The lock and this comparison make exits of processes already replaced by
            // AssignProcess or killed by Restart no-ops.
            if (sender != _process)
            {
                return;
            }

            Logger.LogInformation("Sandbox process down. Restarting...");

            _isActive = false;

            if (_process != null)
            {
                try
                {
                    _process.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, $"Failed to clean resources of process ({_process.Id})");
                }
                // Nulled so the watchdog and any later swap see no process; the timer keeps
                // firing, but _isActive is false.
                _process = null;
            }

            if (_ipc != null)
            {
                // ReSharper disable once SuspiciousTypeConversion.Global
                try
                {
                    ((IDisposable)_ipc).Dispose();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed to drop ipc channel");
                }

                _ipc = null;
            }

            // Fire-and-forget so the event handler releases the lock quickly; ResurrectProcess
            // later takes the same lock inside AssignProcess.
            Task.Run(async () =>
            {
                await Task.Delay(3000);
                await ResurrectProcess();
            });
        }

        /// <summary>
        /// Tries up to attempts times to bring up a fully initialised child and returns the first
        /// process and proxy that pass every step. Zero attempts skips the loop and returns the
        /// generic failure.
        /// </summary>
        private async Task<Result<(Process, IProcessorSandboxEndpoints)>> StartProcessInternal(uint attempts, CancellationToken cancellation)
        {
            // ReSharper disable MethodHasAsyncOverload
            // ReSharper disable SuspiciousTypeConversion.Global

            cancellation.ThrowIfCancellationRequested();

            Result sandboxInitResult = Result.Failure("No processor sandbox process starting attempts reached");
            // NotRequired on the first attempt and Failed on every later one, so the sandbox
            // initializer can tell a retry from a first start.
            var sandboxInitStatus = SandboxInitResult.NotRequired;
            for (var startAttempt = 0; startAttempt < attempts; ++startAttempt)
            {
                cancellation.ThrowIfCancellationRequested();

                ProcessorSandbox.Starter sandboxProcessStarter = null;
                Process sandboxProcess = null;
                IProcessorSandboxEndpoints ipcProxy = null;
                // Declared outside the local function so the cleanup after a failed attempt can
                // reach whatever was created partway through it.
                ExceptionDispatchInfo cancelled = null;

                async Task<Result> RunStartAttempt()
                {
                    var sandboxInitContext = new SandboxInitializationContext(ProcessorSandbox.Services, sandboxInitStatus, ProcessorSandbox.Configs);
                    if (ProcessorSandbox.SandboxInitializer != null)
                    {
                        var sandboxInitializationResult = ProcessorSandbox.SandboxInitializer.Init(sandboxInitContext);
                        if (sandboxInitializationResult.IsFailure)
                        {
                            return Result.Failure($"Failed to initialize processor sandbox, error: {sandboxInitializationResult.Error}", sandboxInitializationResult.Exception);
                        }
                    }

                    cancellation.ThrowIfCancellationRequested();

                    // Two separate clock reads, so the pipe and event names may carry different
                    // tick values; each name is passed to the starter on its own.
                    var namedPipe = $"TaskMining.Queue.ProcessorSandbox.PIPE.{DateTime.UtcNow.Ticks}";
                    var mreName = $"TaskMining.Queue.ProcessorSandbox.MRE.{DateTime.UtcNow.Ticks}";

                    // Use IPC event for process initialization purposes
                    using var handshakeEvent = new EventWaitHandle(false, EventResetMode.ManualReset, mreName);

                    // The event is disposed when RunStartAttempt returns, whether the attempt
                    // succeeds or fails.
                    sandboxProcessStarter = new ProcessorSandbox.Starter(BaseDir, ProcessorType, namedPipe, mreName, LogFile);
                    var sandboxProcessStartInfo = await sandboxProcessStarter.SetupProcess(sandboxInitContext);

                    var processStartResult = await StartSandboxProcess(sandboxProcessStartInfo, cancellation);
                    if (processStartResult.IsFailure)
                    {
                        return processStartResult;
                    }

                    sandboxProcess = processStartResult.Value;

                    cancellation.ThrowIfCancellationRequested();

                    // Must finish before the pipe client is built, since the signal is what shows
                    // the child is ready for the connection.
                    var handshakeEventResult = await WaitForHandshakeEvent(handshakeEvent, cancellation);
                    if (handshakeEventResult.IsFailure)
                    {
                        return Result.Failure($"Failed to proceed handshake procedure with sandbox process. {handshakeEventResult.Error}", handshakeEventResult.Exception);
                    }

                    cancellation.ThrowIfCancellationRequested();

                    // Setup IPC channels
                    ipcProxy = new NamedPipeClientBuilder<IProcessorSandboxEndpoints, IProcessorSandboxEndpointsCallbacks>(namedPipe, ProcessorSandbox.ServiceProvider)
                        .CallbackInstance(ProcessorSandbox)
                        .Logger(IpcLoggerFactory.CreateLogger(namedPipe))
                        .RequestTimeout(Timeout.InfiniteTimeSpan)
                        .Build();

                    // With an infinite request timeout, this call and Init can block an attempt
                    // for as long as the child does not answer.
                    var handshakeResult = await ipcProxy.Handshake();
                    if (handshakeResult.IsFailure)
                    {
                        return Result.Failure($"Failed to setup IPC channel with sandbox process. {handshakeResult.Error}", handshakeResult.Exception);
                    }

                    cancellation.ThrowIfCancellationRequested();

                    // Init sandbox process
                    var remoteServices = new RemoteQueueServices(ProcessorSandbox.Services);
                    // The child receives the configs as possibly changed by the sandbox
                    // initializer, plus a remote wrapper around the host's queue services.
                    var remoteInitResult = await ipcProxy.Init(new InitMessage { Configs = sandboxInitContext.Configs, Services = remoteServices });
                    if (remoteInitResult.IsFailure)
                    {
                        return Result.Failure($"Failed to initialize processor. {remoteInitResult.Error}", remoteInitResult.Exception);
                    }

                    cancellation.ThrowIfCancellationRequested();

                    // Associate job
                    if (ProcessorSandbox.Job != null)
                    {
                        // Only done after the child is fully initialised; a failure here fails the
                        // attempt and leads to the process being killed in cleanup.
                        var associateJobResult = Result.Try(() => ProcessorSandbox.Job.AssignProcess(sandboxProcess), "Failed to associate resource management job with process");
                        if (associateJobResult.IsFailure)
                        {
                            return associateJobResult;
                        }
                    }

                    Logger.LogInformation($"Sandbox process start finished. PID: {sandboxProcess.Id}");
                    // Runs the starter's cleanup whenever this child exits; the event only fires
                    // once AssignProcess enables raising events.
                    sandboxProcess.Exited += (sender, args) => sandboxProcessStarter.Cleanup();

                    return Result.Success();
                }

                try
                {
                    // The first success returns straight away, skipping the cleanup below, so the
                    // caller owns the process and proxy.
                    var attemptResult = await RunStartAttempt();
                    if (attemptResult.IsSuccess)
                    {
                        return Result.Success((sandboxProcess, ipcProxy));
                    }

                    // Only the most recent failure is kept; it feeds the per-attempt log line.
                    sandboxInitResult = attemptResult;
                }
                catch (OperationCanceledException ex)
                {
                    // rethrown once the started process and its channel are dropped
                    cancelled = ExceptionDispatchInfo.Capture(ex);
                }
                catch (Exception ex)
                {
                    // Any other exception becomes a failed attempt and the loop moves on.
                    sandboxInitResult = Result.Failure("Unexpected exception occurred when starting sandbox process", ex);
                }

                // Every later attempt reports this status to the initializer.
                sandboxInitStatus = SandboxInitResult.Failed;

                // cleanup
                try
                {
                    // The null-conditional calls cover attempts that failed before the process or
                    // starter was created.
                    sandboxProcess?.Kill();
                    sandboxProcess?.WaitForExit();
                    sandboxProcessStarter?.Cleanup();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, $"Failed to kill sandbox process ({sandboxProcess?.Id})");
                }

                try
                {
                    (ipcProxy as IDisposable)?.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed to drop ipc channel");
                }

                cancelled?.Throw();
                // For example, with attempts = 3 a failing second try logs "attempt 2 of 3".
                Logger.LogResultError($"Failed to start sandbox process, attempt {startAttempt + 1} of {attempts}", sandboxInitResult);
                // The pause also follows the last attempt, so three failures take at least nine
                // seconds beyond the attempts themselves.
                await Task.Delay(3000, cancellation);
                cancellation.ThrowIfCancellationRequested();
            }

            cancellation.ThrowIfCancellationRequested();

            // Reaching here means no attempt succeeded; since a success returns inside the loop,
            // this branch is only a guard.
            if (sandboxInitResult.IsSuccess)
            {
                return Result.Failure<(Process, IProcessorSandboxEndpoints)>("Unexpected process start statement executed");
            }

            return Result.Failure<(Process, IProcessorSandboxEndpoints)>("Failed to start sandbox process along multiple attempts");

            // ReSharper restore SuspiciousTypeConversion.Global
            // ReSharper restore MethodHasAsyncOverload
        }

        internal static NLog.Config.LoggingConfiguration ConfigureLogger(string logFile)
        {
            // Uses its own LogFactory so this configuration stays separate from the application's
            // global NLog setup.
            var loggerConfig = new NLog.Config.LoggingConfiguration(new NLog.LogFactory());
            var loggerTarget = new FileTarget("logfile")
            {
                FileName = logFile,
                Layout = "${longdate} | ${level:uppercase=true} | ${logger} | ${message} ${exception:format=tostring}",
                ConcurrentWrites = true
            };
            // Routes Debug through Fatal from all logger names to the file target.
            loggerConfig.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, loggerTarget, "*");

            return loggerConfig;
        }

        private static Task<Result<Process>> StartSandboxProcess(
            System.Diagnostics.ProcessStartInfo sandboxProcessStartInfo,
            CancellationToken cancellation)
        {
            return Result.Try(async () =>
            {
                // Process.Start may return null instead of throwing; this is turned into a
                // failure.
                var sandboxProcess = Process.Start(sandboxProcessStartInfo);
                if (sandboxProcess == null)
                {
                    return Result.Failure<Process>("Process creation return null");
                }

                // Gives the child a second to crash on startup, so an immediate exit is reported
                // here with its exit code rather than as a handshake timeout.
                await Task.Delay(1000, cancellation);

                // Refresh discards cached process data before HasExited is read.
                sandboxProcess.Refresh();

                if (!sandboxProcess.HasExited)
                {
                    return Result.Success(sandboxProcess);
                }

                string errorOut;

                try
                {
                    // Reading StandardError throws unless the start info redirected it; the catch
                    // then substitutes a fixed message.
                    errorOut = await sandboxProcess.StandardError.ReadToEndAsync();
                }
                catch
                {
                    errorOut = "no standard error access";
                }

                return Result.Failure<Process>($"Started process (PID: {sandboxProcess.Id}) was exited, exit code: {sandboxProcess.ExitCode}, error out: {errorOut}");
            });
        }

        /// <summary>
        /// On Windows, waits on the thread pool for the child to set the named event. On other
        /// platforms it succeeds at once.
        /// </summary>
        private static Task<Result> WaitForHandshakeEvent(EventWaitHandle evt, CancellationToken cancellation)
        {
            // Mono shares no named event between processes: there the first IPC call waits for the child's pipe instead
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return Task.FromResult(Result.Success());

            return Task.Run(() =>
            {
                try
                {
                    // The token only stops Task.Run from starting the work; once this wait begins,
                    // it ends only on the signal or after 30 seconds.
                    if (!evt.WaitOne(TimeSpan.FromSeconds(HandshakeEventWaitingTimeSeconds)))
                    {
                        return Result.Failure("Handshake event not signaled");
                    }
                }
                catch (Exception ex)
                {
                    return Result.Failure("Failed to process handshake event", ex);
                }

                return Result.Success();
            }, cancellation);
        }
    }
}
