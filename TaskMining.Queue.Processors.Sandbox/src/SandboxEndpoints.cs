/*
 * Serves the host's pipe calls inside the sandbox process. Every call resets the watchdog first,
 * so each call from the host extends the sandbox's life. Init creates the processor from its type
 * name, points its logger at the host, and runs SetConfigs, Init and Start in that order, stopping
 * at the first failure. The processor is kept only after all three succeed, so Process called
 * before a successful Init returns a failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TaskMining.Common;
using TaskMining.Common.Extensions;
using TaskMining.Queue.Processors.Sandboxing.Core.Ipc;
using TaskMining.Queue.Processors.Sandboxing.Core.RemoteMessages;
using TaskMining.Queue.Processors.Sandboxing.Core.ServiceProxies;
using UiPath.ProcessDiscovery.Queue.Interfaces;

namespace TaskMining.Queue.Processors.Sandbox
{
    /// <summary>What the host calls on the pipe: the processor of type <c>processorType</c>, hosted in this process.</summary>
    internal class SandboxEndpoints : IProcessorSandboxEndpoints
    {
        private readonly string _processorType;
        private readonly IProcessorSandboxEndpointsCallbacks _callbacks;
        private readonly Action _resetWatchdog;
        private IProcessor _processor;

        public SandboxEndpoints(string processorType, IProcessorSandboxEndpointsCallbacks callbacks, Action resetWatchdog)
        {
            _processorType = processorType;
            _callbacks = callbacks;
            _resetWatchdog = resetWatchdog;
        }

        public Task<Result> Handshake()
        {
            _resetWatchdog();
            return Result.Success();
        }

        public Task<Result> Init(InitMessage message)
        {
            _resetWatchdog();
            return Result.Try(async () =>
            {
                // the processor's assembly lies in this program's folder
                var processor = (IProcessor)Activator.CreateInstance(Type.GetType(_processorType, throwOnError: true));
                // The message's services must be a RemoteQueueServices; any other type throws here
                // and also ends as that failure.
                var services = (RemoteQueueServices)message.Services;
                services.Logger = new CallbackLogger(_callbacks);

                // Uses the Then overloads, so Init runs only if SetConfigs succeeded, and Start
                // runs only if Init succeeded.
                var result = await processor.SetConfigs(message.Configs)
                    .Then(() => processor.Init(services))
                    .Then(processor.Start);
                if (result.IsSuccess)
                {
                    // A later successful Init replaces the earlier processor; a failed one keeps
                    // it.
                    _processor = processor;
                }

                return result;
            }, $"Failed to start processor '{_processorType}'");
        }

        public Task<Result<ProcessingOutput>> Process(ProcessMessage message, CancellationToken cancellation = default)
        {
            _resetWatchdog();
            if (_processor is null)
            {
                return Result.Failure<ProcessingOutput>("The sandboxed processor is not initialized");
            }

            // The host's cancellation token is passed through to the processor.
            return _processor.Process(message.Context, cancellation);
        }

        public Task ResetWatchdog()
        {
            _resetWatchdog();
            return Task.CompletedTask;
        }
    }
}
