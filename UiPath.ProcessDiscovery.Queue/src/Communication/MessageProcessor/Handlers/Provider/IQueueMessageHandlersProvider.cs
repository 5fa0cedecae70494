/*
 * Returns the handler for a given queue method.
 */
namespace UiPath.ProcessDiscovery.Queue.Communication.MessageProcessor.Handlers.Provider
{
    public interface IQueueMessageHandlersProvider
    {
        IQueueMessageHandler GetHandler(QueueMethod method);
    }
}
