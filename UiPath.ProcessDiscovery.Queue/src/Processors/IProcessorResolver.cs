/*
 * A queue service that finds an IProcessor by a path and a processor name.
 */
using UiPath.ProcessDiscovery.Queue.Interfaces;

namespace UiPath.ProcessDiscovery.Queue.Processors
{
    public interface IProcessorResolver : IQueueService
    {
        IProcessor Resolve(string path, string processorName);
    }
}
