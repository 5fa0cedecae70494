/*
 * A queue service that can also be stopped, reporting the outcome as a Result.
 */
using TaskMining.Common;

namespace UiPath.ProcessDiscovery.Queue
{
    public interface IQueueItemProvider : IQueueService
    {
        Result Stop();
    }
}
