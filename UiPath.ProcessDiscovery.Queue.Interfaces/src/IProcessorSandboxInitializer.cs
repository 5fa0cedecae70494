/*
 * Prepares a processor's sandbox from the given context and reports the outcome as a Result.
 */
using TaskMining.Common;

namespace UiPath.ProcessDiscovery.Queue.Interfaces
{
    public interface IProcessorSandboxInitializer
    {
        Result Init(SandboxInitializationContext sandboxInitializationContext);
    }
}
