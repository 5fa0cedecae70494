/*
 * Handles one queue method and takes its arguments as an untyped object.
 */
namespace UiPath.ProcessDiscovery.Queue.Communication.MessageProcessor.Handlers
{
    public interface IQueueMessageHandler
    {
        QueueMethod Method { get; }

        void Handle(object args);
    }
}
