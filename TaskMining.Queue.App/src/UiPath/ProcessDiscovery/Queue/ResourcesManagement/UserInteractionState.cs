/*
 * User activity, from Idle through five rising CPU load bands.
 */
namespace UiPath.ProcessDiscovery.Queue.ResourcesManagement
{
    public enum UserInteractionState
    {
        Idle,
        UserLoadLevel1,
        UserLoadLevel2,
        UserLoadLevel3,
        UserLoadLevel4,
        UserLoadLevel5
    }
}
