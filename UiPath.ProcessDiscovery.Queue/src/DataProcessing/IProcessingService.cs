/*
 * Runs queue items through processing: initialize, process an item under a cancellation token, and
 * push a CPU rate to stage processors.
 */
using System.Threading;
using System.Threading.Tasks;
using TaskMining.Common;
using UiPath.ProcessDiscovery.Queue.Settings;

namespace UiPath.ProcessDiscovery.Queue.DataProcessing
{
    public interface IProcessingService
    {
        Result Initialize();

        Task<Result> ProcessItemAsync(QueueItem item, CancellationToken cancellation);

        void SetProcessorsCpuRate(ref double cpuRate);
    }
}
