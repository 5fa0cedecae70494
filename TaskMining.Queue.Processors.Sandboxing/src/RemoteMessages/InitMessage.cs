/*
 * Serializable payload for initializing a sandboxed processor: string configuration pairs plus a
 * queue services object.
 */
using System;
using System.Collections.Generic;
using UiPath.ProcessDiscovery.Queue.Interfaces;

namespace TaskMining.Queue.Processors.Sandboxing.Core.RemoteMessages
{
    [Serializable]
    public class InitMessage
    {
        public Dictionary<string, string> Configs { get; set; }

        public IQueueServices Services { get; set; }
    }
}
