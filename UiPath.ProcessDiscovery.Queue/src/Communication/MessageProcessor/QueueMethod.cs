/*
 * Methods a queue message can ask for; it has one member, restarting upload.
 */
namespace UiPath.ProcessDiscovery.Queue.Communication.MessageProcessor
{
    public enum QueueMethod
    {
        RestartUpload
    }
}
