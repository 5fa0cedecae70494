/*
 * Serializable payload carrying the processing context for one Process call.
 */
using System;
using UiPath.ProcessDiscovery.Queue.Interfaces;

namespace TaskMining.Queue.Processors.Sandboxing.Core.RemoteMessages
{
    [Serializable]
    public class ProcessMessage
    {
        public IProcessingContext Context { get; set; }
    }
}
