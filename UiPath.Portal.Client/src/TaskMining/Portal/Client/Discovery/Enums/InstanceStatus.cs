/*
 * Whether an instance is enabled (0) or disabled (1).
 */
namespace TaskMining.Portal.Client.Discovery.Enums
{
    public enum InstanceStatus
    {
        Enabled = 0,
        Disabled = 1
    }
}
