/*
 * Declares the operations a sandboxed processor endpoint offers: a handshake, initialization with
 * configs and services, processing of one context into an output with cancellation, and a watchdog
 * reset.
 */
using System.Threading;
using System.Threading.Tasks;
using TaskMining.Common;
using TaskMining.Queue.Processors.Sandboxing.Core.RemoteMessages;
using UiPath.ProcessDiscovery.Queue.Interfaces;

namespace TaskMining.Queue.Processors.Sandboxing.Core.Ipc
{
    public interface IProcessorSandboxEndpoints
    {
        Task<Result> Handshake();

        Task<Result> Init(InitMessage message);

        Task<Result<ProcessingOutput>> Process(ProcessMessage message, CancellationToken cancellation = default);

        Task ResetWatchdog();
    }
}
