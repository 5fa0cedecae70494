/*
 * Contract for a stage processor: set configs, initialize with services, start, and then process
 * contexts into outputs. ProcessingService checks CanProcess before each Process call and passes
 * CPU rates through SetCpuRate.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TaskMining.Common;

namespace UiPath.ProcessDiscovery.Queue.Interfaces
{
    public interface IProcessor
    {
        string ProcessorName { get; }

        Result SetConfigs(IReadOnlyDictionary<string, string> configs);

        Result Init(IQueueServices services);

        Task<Result> Start();

        bool CanProcess();

        Task<Result<ProcessingOutput>> Process(IProcessingContext context, CancellationToken cancellation);

        void SetCpuRate(double cpuRate);
    }
}
