/*
 * A queue service that hands out an IProcessor for a string key.
 */
using UiPath.ProcessDiscovery.Queue.Interfaces;

namespace UiPath.ProcessDiscovery.Queue.Processors
{
    public interface IProcessorsProvider : IQueueService
    {
        IProcessor GetProcessor(string key);
    }
}
