/*
 * Bundles what a sandbox initializer receives: the queue services, the outcome of the previous
 * initialization, and the configuration pairs. Is32BitProcess is the only settable member and
 * stays false unless something sets it.
 */
using System.Collections.Generic;

namespace UiPath.ProcessDiscovery.Queue.Interfaces
{
    public class SandboxInitializationContext
    {
        public SandboxInitializationContext(IQueueServices services, SandboxInitResult lastInitResult, Dictionary<string, string> configs)
        {
            Services = services;
            LastInitResult = lastInitResult;
            Configs = configs;
        }

        public IQueueServices Services { get; }

        public SandboxInitResult LastInitResult { get; }

        public Dictionary<string, string> Configs { get; }

        public bool Is32BitProcess { get; set; }
    }
}
