/*
 * Base of the queue services: Initialize runs synchronously and Start asynchronously, both
 * returning a Result.
 */
using System.Threading.Tasks;
using TaskMining.Common;

namespace UiPath.ProcessDiscovery.Queue
{
    public interface IQueueService
    {
        Result Initialize();

        Task<Result> Start();
    }
}
