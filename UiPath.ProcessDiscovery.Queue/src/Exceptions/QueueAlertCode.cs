/*
 * Alert codes of the queue; Unknown, declared first, is the default value 0.
 */
namespace UiPath.ProcessDiscovery.Queue.Exceptions
{
    public enum QueueAlertCode
    {
        Unknown,
        AiCenterStorageNotAccessible,
        ThrottlingDisabled,
        WatchingParentRegistration
    }
}
