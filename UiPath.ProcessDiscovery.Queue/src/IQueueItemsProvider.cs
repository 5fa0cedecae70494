/*
 * Hands queue items out for processing and for transport through two asynchronous getters that
 * take a cancellation token. The other members put items back, move them between the two queues or
 * add new ones from a screenshot, each reporting a Result.
 */
using System.Threading;
using System.Threading.Tasks;
using TaskMining.Common;
using UiPath.ProcessDiscovery.Queue.Settings;
using UiPath.ProcessDiscovery.Queue.Storage;

namespace UiPath.ProcessDiscovery.Queue
{
    public interface IQueueItemsProvider : IQueueService
    {
        Task<QueueItem> GetItemToProcessing(CancellationToken cancellation);

        Task<QueueItem> GetItemForTransport(CancellationToken cancellation);

        Result ReturnItemToProcessingQueue(QueueItem queueItem);

        Result ReturnItemToTransportingQueue(QueueItem queueItem);

        Result MoveToTransporting(QueueItem queueItem);

        Result AddNewItem(Screenshot screenshot);

        Result Reset();
    }
}
