using System;
using Microsoft.Extensions.Logging;
using UiPath.ProcessDiscovery.Queue.Interfaces;

namespace TaskMining.Queue.Processors.Sandboxing.Core.ServiceProxies
{
    // crosses to the sandbox without the host's logger; there the logger that forwards to the host is set
    [Serializable]
    public class RemoteQueueServices : IQueueServices
    {
        [NonSerialized]
        private ILogger _logger;

        public RemoteQueueServices(IQueueServices services)
        {
            _logger = services?.Logger;
        }

        public ILogger Logger
        {
            get => _logger;
            set => _logger = value;
        }
    }
}
