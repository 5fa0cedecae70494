/*
 * Identifies a circuit-breaker scope by its level and value, comparing by content so two
 * partitions naming the same scope count as equal.
 */
namespace TaskMining.Portal.Client.CircuitBreaker
{
    /// <summary>
    /// Level says which kind of scope Value names.
    /// </summary>
    public class CircuitBreakerPartition
    {
        public CircuitBreakerPartitionLevel Level { get; set; }

        public string Value { get; set; }

        public override bool Equals(object obj)
        {
            return obj is CircuitBreakerPartition other && other.Level == Level && other.Value == Value;
        }

        public override int GetHashCode()
        {
            // A null Value contributes 0, so it matches Equals, where two null Values compare
            // equal.
            return ((int)Level * 397) ^ (Value?.GetHashCode() ?? 0);
        }
    }
}
