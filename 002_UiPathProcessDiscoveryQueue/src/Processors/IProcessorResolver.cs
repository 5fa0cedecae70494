using UiPath.ProcessDiscovery.Queue.Interfaces;

namespace UiPath.ProcessDiscovery.Queue.Processors
{
    public interface IProcessorResolver : IQueueService
    {
        void RegisterProcessorAssembly(string path);

        IProcessor Resolve(string path, string processorName);
    }
}
