using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using TaskMining.Queue.Processors.Sandboxing.Core.Ipc;
using UiPath.CoreIpc;
using UiPath.CoreIpc.NamedPipe;

namespace TaskMining.Queue.Processors.Sandbox
{
    /// <summary>
    /// The sandbox child program that the host's ProcessorSandbox starts with
    /// --processor="type" --pipe="name" --handshakeEvent="name" --logFile="path": it serves the processor on the pipe
    /// and ends when the host disconnects or stops resetting the watchdog.
    /// </summary>
    internal static class Program
    {
        private static readonly TimeSpan WatchdogTimeout = TimeSpan.FromSeconds(60);

        private static int Main(string[] args)
        {
            var options = ParseArguments(args);
            using var loggerFactory = LoggerFactory.Create(builder => builder.AddNLog(TaskMining.Queue.Processors.Sandboxing.Core.SandboxProcess.ConfigureLogger(options["logFile"])));
            var logger = loggerFactory.CreateLogger($"ProcessorSandbox Process({Process.GetCurrentProcess().Id})");
            try
            {
                logger.LogInformation($"Sandbox process started for '{options["processor"]}' on pipe '{options["pipe"]}'");
                Run(options["processor"], options["pipe"], options["handshakeEvent"], logger).GetAwaiter().GetResult();
                logger.LogInformation("Sandbox process finished");
                return 0;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Sandbox process failed");
                return 1;
            }
        }

        private static async Task Run(string processorType, string pipeName, string handshakeEventName, ILogger logger)
        {
            var serviceProvider = new ServiceCollection().AddIpc().BuildServiceProvider();

            // every call of the host puts off the end
            using var watchdog = new CancellationTokenSource(WatchdogTimeout);
            void ResetWatchdog() => watchdog.CancelAfter(WatchdogTimeout);

            var host = new NamedPipeServiceHost<IProcessorSandboxEndpoints, IProcessorSandboxEndpointsCallbacks>(
                pipeName, serviceProvider, callbacks => new SandboxEndpoints(processorType, callbacks, ResetWatchdog), logger);
            var serving = host.RunAsync(watchdog.Token);
            SignalHandshake(handshakeEventName);

            try
            {
                await serving;
            }
            catch (OperationCanceledException)
            {
                logger.LogWarning("The host did not connect in time");
                return;
            }

            if (watchdog.IsCancellationRequested)
            {
                logger.LogWarning("The host stopped resetting the watchdog");
            }
        }

        // Windows: the host waits on its named event. Mono shares no named event between processes: there the host
        // waits for the pipe instead, which is listening by now.
        private static void SignalHandshake(string handshakeEventName)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }

            using var handshakeEvent = EventWaitHandle.OpenExisting(handshakeEventName);
            handshakeEvent.Set();
        }

        // --name=value, the value as one argument
        private static Dictionary<string, string> ParseArguments(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var arg in args)
            {
                var separator = arg.IndexOf('=');
                if (arg.StartsWith("--") && separator > 2)
                {
                    options[arg.Substring(2, separator - 2)] = arg.Substring(separator + 1).Trim('"');
                }
            }

            return options;
        }
    }
}
