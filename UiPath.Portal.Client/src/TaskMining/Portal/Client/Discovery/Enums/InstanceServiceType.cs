/*
 * Kinds of service an instance can belong to, with fixed numeric values.
 */
namespace TaskMining.Portal.Client.Discovery.Enums
{
    public enum InstanceServiceType
    {
        DataService = 0,
        Processes = 1,
        TaskMining = 2,
        BupProxyService = 3,
        Orchestrator = 4,
        Du = 5
    }
}
