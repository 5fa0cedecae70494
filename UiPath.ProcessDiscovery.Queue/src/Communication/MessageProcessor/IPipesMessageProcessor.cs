/*
 * Consumes one incoming queue message.
 */
namespace UiPath.ProcessDiscovery.Queue.Communication.MessageProcessor
{
    public interface IPipesMessageProcessor
    {
        void Process(QueueMessage message);
    }
}
