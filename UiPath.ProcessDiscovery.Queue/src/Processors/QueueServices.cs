/*
 * Holds the logger passed to a processor's Init. ProcessorsProvider builds one for each processor,
 * with a category naming that processor.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using UiPath.ProcessDiscovery.Queue.Interfaces;

namespace UiPath.ProcessDiscovery.Queue.Processors
{
    [ExcludeFromCodeCoverage]
    internal class QueueServices : IQueueServices
    {
        public QueueServices(ILogger logger)
        {
            Logger = logger;
        }

        public ILogger Logger { get; }
    }
}
