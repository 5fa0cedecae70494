/*
 * Partition levels that resource calls pass to the circuit breaker; explicit numbers fix each
 * value from 0 to 10.
 */
namespace TaskMining.Portal.Client.CircuitBreaker
{
    public enum CircuitBreakerPartitionLevel
    {
        Account = 0,
        Tenant = 1,
        Project = 2,
        Study = 3,
        Image = 4,
        Dataset = 5,
        Url = 6,
        DatasetFile = 7,
        User = 8,
        OnDemand = 9,
        Metadata = 10
    }
}
