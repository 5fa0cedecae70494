/*
 * Runs a queue processor inside a separate worker process and talks to it over IPC through
 * SandboxProcess. Init builds the service provider, resolves the optional initializer, creates
 * SandboxProcess and attaches a job object shared by processor type; Start relies on that
 * SandboxProcess. Process forwards each context to the worker and counts consecutive failures and
 * cancellations. When these pass their limits while the worker is still active, the sandbox is
 * marked unavailable and restarted in the background. The nested Starter copies the binaries into
 * a fresh temp directory and builds the worker's start info.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TaskMining.Common;
using TaskMining.Queue.Processors.Sandboxing.Core.Extensions;
using TaskMining.Queue.Processors.Sandboxing.Core.Ipc;
using TaskMining.Queue.ProcessManagement;
using TaskMining.Queue.Processors.Sandboxing.Core.RemoteMessages;
using UiPath.CoreIpc;
using UiPath.ProcessDiscovery.Queue.Interfaces;

namespace TaskMining.Queue.Processors.Sandboxing.Core
{
    public class ProcessorSandbox : IProcessor, IProcessorSandboxEndpointsCallbacks
    {
        #region Constants
        /// <summary>
        /// Attempt budget handed to SandboxProcess.TryStart by Start; restarts get a separate
        /// budget of 5.
        /// </summary>
        private const uint MaxSandboxStartAttempts = 3;

        private const uint MaxSandboxRestartAttempts = 5;
        #endregion

        /// <summary>
        /// Static, so every instance in the host process with the same ProcessorType shares one job
        /// object and its CPU cap; a rate set through one instance applies to all of them.
        /// </summary>
        private static readonly ConcurrentDictionary<string, JobObject> JobsRegistry = new ConcurrentDictionary<string, JobObject>();

        internal SandboxProcess SandboxProcess;

        internal IServiceProvider ServiceProvider { get; private set; }

        internal IProcessorSandboxInitializer SandboxInitializer { get; private set; }

        internal IQueueServices Services { get; private set; }

        internal Dictionary<string, string> Configs { get; private set; }

        internal JobObject Job { get; private set; }

        private uint _consecutiveFailedProcessingAttempts;

        private uint _consecutiveTimeoutProcessingAttempts;

        /// <summary>
        /// Starts true and turns false after any cancelled Process call, which pins the job at 0.5
        /// until a later successful call turns it back on.
        /// </summary>
        private bool _isExternalThrottlingControlEnabled = true;

        public ProcessorSandbox(string baseDir, string processorName, string processorType, string sandboxInitializerType, string logFile, ILoggerFactory loggerFactory)
        {
            BaseDir = baseDir;
            ProcessorName = processorName;
            ProcessorType = processorType;
            SandboxInitializerType = sandboxInitializerType;
            LogFile = logFile;
            LoggerFactory = loggerFactory;
            Logger = loggerFactory.CreateLogger($"ProcessorSandbox Host({ProcessorName})");
            SandboxLogger = loggerFactory.CreateLogger($"ProcessorSandbox Worker({ProcessorName})");
        }

        [ExcludeFromCodeCoverage]
        public void SetCpuRate(double cpuRate)
        {
            // Changes smaller than 0.01 are ignored; for example, 0.5 followed by 0.505 is a
            // no-op. A rate requested while external control is off is still stored, and the
            // setter below applies it once control returns.
            if (Math.Abs(CpuRate - cpuRate) < 0.01)
                return;

            CpuRate = cpuRate;

            if (!IsExternalThrottlingControlEnabled)
                return;

            SetCpuRateInternal(cpuRate);
        }

        [ExcludeFromCodeCoverage]
        private void SetCpuRateInternal(double cpuRate)
        {
            // Job stays null when Init failed to configure the job, so throttling requests are
            // silently dropped.
            if (Job is null)
                return;

            using (Job.Configure())
            {
                Job.CpuMaxRate = cpuRate;
            }
        }

        [ExcludeFromCodeCoverage]
        private bool IsExternalThrottlingControlEnabled
        {
            get => _isExternalThrottlingControlEnabled;
            set
            {
                if (_isExternalThrottlingControlEnabled == value)
                    return;

                _isExternalThrottlingControlEnabled = value;
                // Turning control on applies the last rate stored by SetCpuRate; turning it off
                // forces 0.5 whatever callers asked for.
                SetCpuRateInternal(_isExternalThrottlingControlEnabled ? CpuRate : 0.5);
            }
        }

        private double CpuRate { get; set; }

        public async Task<Result> Start()
        {
            // Up to MaxSandboxStartAttempts tries; on failure the error is passed through and the
            // sandbox is not marked available.
            var result = await SandboxProcess.TryStart(MaxSandboxStartAttempts, CancellationToken.None);
            if (result.IsFailure)
            {
                return Result.Failure(result.Error, result.Exception);
            }
            ResetCounters();
            IsSandboxAvailable = true;
            return Result.Success();
        }

        private async Task<Result> Restart()
        {
            var result = await SandboxProcess.Restart(MaxSandboxRestartAttempts, CancellationToken.None);
            if (result.IsSuccess)
            {
                ResetCounters();
            }
            else
            {
                // Throwing instead of returning the failure lets the fault-only continuation in
                // Process log it; IsSandboxAvailable then stays false, so CanProcess keeps
                // returning false.
                throw new Exception("Failed to restart processor sandbox along multiple attempts");
            }
            IsSandboxAvailable = true;
            return result;
        }

        private JobObject RegisterJobObject(string processorType)
        {
            // Appending UTC ticks gives each registration a distinct name even for the same
            // processor type.
            return new JobObject($"TaskMining.Queue.ProcessorSandbox.JOB.{processorType}.{DateTime.UtcNow.Ticks}");
        }

        private IProcessorSandboxInitializer ResolveSandboxInitializer(string baseDir, string sandboxInitializerType)
        {
            Type ResolveType(Assembly assembly, string typename, bool ignoreCase)
            {
                return assembly.GetType(typename, throwOnError: false, ignoreCase: ignoreCase);
            }
            // A null type name means no initializer. Dependencies are loaded from baseDir by
            // simple name plus ".dll". A type that cannot be found makes Type.GetType return null,
            // CreateInstance then throws, and Init reports the failure.
            return sandboxInitializerType is null ? null : (IProcessorSandboxInitializer)Activator.CreateInstance(Type.GetType(
                sandboxInitializerType,
                assemblyResolver: assemblyName=> Assembly.UnsafeLoadFrom(Path.Combine(baseDir, assemblyName.Name + ".dll")),
                typeResolver: ResolveType
            ));
        }
        
        private IServiceProvider ConfigureServices()
        {
            var services = new ServiceCollection()
                .AddLogging(LoggerFactory)
                .AddIpc();
                
            return services.BuildServiceProvider();
        }

        private void ResetCounters()
        {
            _consecutiveFailedProcessingAttempts = 0;
            _consecutiveTimeoutProcessingAttempts = 0;
        }

        private ILoggerFactory LoggerFactory { get; }

        private ILogger Logger { get; }

        private ILogger SandboxLogger { get; }

        public string BaseDir { get; }
        
        public string ProcessorName { get; }
        
        public string ProcessorType { get; }

        public string SandboxInitializerType { get; }

        public string LogFile { get; }

        public Result SetConfigs(IReadOnlyDictionary<string, string> configs)
        {
            try
            {
                // Copies the pairs so later changes to the caller's dictionary do not leak in; a
                // null argument throws and comes back as a failed Result.
                Configs = configs.ToDictionary(x => x.Key, x => x.Value);
                return Result.Success();
            }
            catch (Exception ex)
            {
                return Result.Failure("ProcessorSandbox failed to set configs", ex);
            }
        }

        public Result Init(IQueueServices services)
        {
            try
            {
                ServiceProvider = ConfigureServices();
                SandboxInitializer = ResolveSandboxInitializer(BaseDir, SandboxInitializerType);
                Services = services;
                SandboxProcess = new SandboxProcess(this, BaseDir, ProcessorName, ProcessorType, LogFile, Logger);
                try
                {
                    // GetOrAdd passes ProcessorType into RegisterJobObject only when no job exists
                    // for it yet; under a race the factory may run twice, but only one job is
                    // stored.
                    var job = JobsRegistry.GetOrAdd(ProcessorType, RegisterJobObject);
                    using (job.Configure())
                    {
                        // Runs on every Init, even for an existing shared job, so each Init resets
                        // the cap to 0.5 for every instance sharing it.
                        job.KillProcessesOnJobClose = true;
                        job.CpuMaxRate = 0.5;
                    }
                    Job = job;
                }
                catch (JobConfigureException jobConfigEx)
                {
                    // Only job configuration problems are tolerated here; Job stays null and Init
                    // still succeeds without throttling.
                    Logger.LogWarning(jobConfigEx, "Failed to configure sandbox process job. Throttling for this processor disabled.");
                }
                return Result.Success();
            }
            catch (Exception ex)
            {
                return Result.Failure("Processor Sandbox failed to init.", ex);
            }
        }

        [ExcludeFromCodeCoverage]
        public async Task<Result<ProcessingOutput>> Process(IProcessingContext context, CancellationToken cancellation)
        {
            try
            {
                var result = await SandboxProcess
                    .Ipc
                    .Process(new ProcessMessage
                    {
                        Context = context,
                    }, cancellation);
                
                // A single failed result is enough to invalidate the counters (see
                // EnsureCountersValid); a success clears both counters and restores external
                // throttling.
                if (result.IsFailure)
                {
                    _consecutiveFailedProcessingAttempts++;
                }
                else
                {
                    ResetCounters();
                    IsExternalThrottlingControlEnabled = true;
                }
                    
                return result;
            }
            catch (OperationCanceledException e)
            {
                // Cancellation counts as a timeout. The check below is always true after the
                // increment, so every cancellation disables external throttling.
                _consecutiveTimeoutProcessingAttempts++;
                if (_consecutiveTimeoutProcessingAttempts >= 1)
                    IsExternalThrottlingControlEnabled = false;
                return Result.Failure<ProcessingOutput>("ProcessorSandbox received cancellation request.", e);
            }
            catch (Exception e)
            {
                // Exceptions other than cancellation count as processing failures.
                _consecutiveFailedProcessingAttempts++;
                return Result.Failure<ProcessingOutput>("ProcessorSandbox failed to process.", e);
            }
            finally
            {
                // ReSharper disable once InvertIf
                if (CheckIsSandboxProcessWorks() && !EnsureCountersValid())
                {
                    // Runs after every outcome. Example: a first cancellation leaves the timeout
                    // count at 1, which is still valid; a second in a row reaches 2 and triggers a
                    // restart. Clearing availability first makes CheckIsSandboxProcessWorks false,
                    // so later calls neither pass CanProcess nor queue another restart until
                    // Restart succeeds.
                    IsSandboxAvailable = false;
                    // fire-and-forget 
                    Task.Run(Restart, CancellationToken.None)
                        .ContinueWith(t => Logger.LogError(t.Exception.GetBaseException(), "Processor sandbox stays unavailable"), TaskContinuationOptions.OnlyOnFaulted);
                }
            }
        }

        [ExcludeFromCodeCoverage]
        public bool CanProcess()
        {
            // Requires the worker to be both available and active, with neither counter past its
            // limit.
            if (CheckIsSandboxProcessWorks() && EnsureCountersValid())
                return true;
            return false;
        }

        private bool IsSandboxAvailable { get; set; }

        private bool CheckIsSandboxProcessWorks()
        {
            // IsSandboxAvailable is set only by Start, Restart and the failure path in Process;
            // IsActive comes from SandboxProcess.
            return IsSandboxAvailable && SandboxProcess.IsActive;
        }

        private bool EnsureCountersValid()
        {
            // Limits are one failure, or two consecutive cancellations; a success resets both
            // counters.
            if (_consecutiveFailedProcessingAttempts >= 1)
                return false;
            if (_consecutiveTimeoutProcessingAttempts >= 2)
                return false;
            return true;
        }

        public Task<object> ServiceCall(ServiceCallMessage serviceCall)
        {
            // Every service call from the worker is answered with null.
            return Task.FromResult((object)null);
        }

        public Task LoggerLog(string message, LogLevel logLevel, EventId eventId, Exception exception)
        {
            // Writes worker log entries into the host log under the worker's category; the
            // formatter just returns the message text.
            SandboxLogger.Log(logLevel, eventId, message, exception, (state, e) => state.ToString());
            return Task.CompletedTask;
        }

        /// <summary>
        /// Prepares a private copy of the binaries so the worker runs from a temp directory rather
        /// than from baseDir.
        /// </summary>
        internal class Starter
        {
            private readonly string _baseDir;
            private readonly string _processorType;
            private readonly string _pipeName;
            private readonly string _handshakeEventName;
            private readonly string _logFile;
            private readonly string _tempDir;

            public Starter(string baseDir, string processorType, string pipeName, string handshakeEventName, string logFile)
            {
                _baseDir = baseDir;
                _processorType = processorType;
                _pipeName = pipeName;
                _handshakeEventName = handshakeEventName;
                _logFile = logFile;
                // The date and a random file name keep the directories of concurrent or repeated
                // starts apart.
                _tempDir = Path.Combine(Path.GetTempPath(), $"TaskMining.Queue.Processors.Sandbox.{DateTime.UtcNow.Date:MM.dd.yy}.{Path.GetRandomFileName()}");
            }

            public async Task<ProcessStartInfo> SetupProcess(SandboxInitializationContext ctx)
            {
                // Copy all Core to Temp
                await Task.Run(() =>
                {
                    // baseDir is copied first and the platform folder second, so any file with the
                    // same name is overwritten by the x86 or x64 sandbox version.
                    CopyAll(new DirectoryInfo(_baseDir), new DirectoryInfo(_tempDir));
                    CopyAll(new DirectoryInfo(Path.Combine(Environment.CurrentDirectory, "Sandboxing", ctx.Is32BitProcess ? "x86" : "x64")), new DirectoryInfo(_tempDir));
                });

                // Every argument value is wrapped in double quotes, so paths and names containing
                // spaces stay single arguments.
                return new ProcessStartInfo
                {
                    FileName = Path.Combine(_tempDir, "TaskMining.Queue.Processors.Sandbox.exe"),
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = _tempDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    Arguments = $@"--processor=""{_processorType}"" --pipe=""{_pipeName}"" --handshakeEvent=""{_handshakeEventName}"" --logFile=""{_logFile}""",
                };
            }

            public static void CopyAll(DirectoryInfo source, DirectoryInfo target)
            {
                // Create does nothing if the directory already exists, so repeated copies into the
                // same target are allowed.
                target.Create();

                foreach (var fileInfo in source.GetFiles())
                {
                    // The overwrite flag lets a second CopyAll into the same target replace
                    // earlier files.
                    fileInfo.CopyTo(Path.Combine(target.FullName, fileInfo.Name), true);
                }

                foreach (var subdirInfo in source.GetDirectories())
                {
                    // CreateSubdirectory mirrors each source folder by name before recursing into
                    // it.
                    CopyAll(subdirInfo, target.CreateSubdirectory(subdirInfo.Name));
                }
            }
            
            public void Cleanup()
            {
                // Returns immediately; deletion happens in the background and is skipped if the
                // directory was never created.
                if (!Directory.Exists(_tempDir))
                    return;

                _ = Task.Run(async () =>
                {
                    // Deletion waits three seconds and ignores any error, so a directory that is
                    // still locked is left behind.
                    await Task.Delay(3000);
                    try
                    {
                        Directory.Delete(_tempDir, recursive: true);
                    }
                    catch
                    {
                        // ignored
                    }
                });
            }
        }
    }
}
