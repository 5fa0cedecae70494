/*
 * Services handed to processors; this one exposes only a logger.
 */
using Microsoft.Extensions.Logging;

namespace UiPath.ProcessDiscovery.Queue.Interfaces
{
    public interface IQueueServices
    {
        ILogger Logger { get; }
    }
}
