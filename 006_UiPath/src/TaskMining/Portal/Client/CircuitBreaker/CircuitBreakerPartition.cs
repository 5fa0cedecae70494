namespace TaskMining.Portal.Client.CircuitBreaker
{
    /// <summary>
    /// Level says which kind of scope Value names.
    /// </summary>
    public class CircuitBreakerPartition
    {
        public CircuitBreakerPartitionLevel Level { get; set; }

        public string Value { get; set; }
    }
}
