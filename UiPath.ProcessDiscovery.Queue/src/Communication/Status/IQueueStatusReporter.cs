/*
 * Queue status reporting contract; it declares no members.
 */
namespace UiPath.ProcessDiscovery.Queue.Communication.Status
{
    public interface IQueueStatusReporter
    {
    }
}
