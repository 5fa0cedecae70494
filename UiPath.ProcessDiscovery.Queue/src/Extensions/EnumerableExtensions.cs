using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

#nullable enable

namespace UiPath.ProcessDiscovery.Queue.Extensions
{
    [ExcludeFromCodeCoverage]
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Runs lazily; a null scalar still yields exactly one (null) item.
        /// </summary>
        public static IEnumerable<T> Yield<T>(this T scalar)
        {
            yield return scalar;
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (action == null) throw new ArgumentNullException(nameof(action));

            // The index is discarded; the indexed overload does the enumeration.
            ForEach(source, (item, index) => action(item));
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T, int> action)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (action == null) throw new ArgumentNullException(nameof(action));

            var index = 0;
            foreach (var item in source) action(item, index++);
        }

        /// <summary>
        /// Builds batches for items by collecting all available items within max time or by collecting maximum batch size items
        /// </summary>
        /// <typeparam name="T">Items type for batching</typeparam>
        /// <param name="source">Source of items</param>
        /// <param name="maxItemsInBatch">Maximum batch size</param>
        /// <param name="maxBatchFillTime">Maximum time to build batch</param>
        /// <param name="cancellation">Cancellation token</param>
        /// <returns>Source batches</returns>
        public static async IAsyncEnumerable<IEnumerable<T>> Batching<T>(this IAsyncEnumerable<T> source, int maxItemsInBatch, TimeSpan maxBatchFillTime, [System.Runtime.CompilerServices.EnumeratorCancellation] System.Threading.CancellationToken cancellation = default)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            // At least one item per batch; the list capacity below also uses this value.
            if (maxItemsInBatch < 1) throw new ArgumentException("Batch size should contains non zero items", nameof(maxItemsInBatch));
            // One enumerator is shared by all batches, so each source item is read once.
            var enumerator = source.GetAsyncEnumerator(cancellation);

            try
            {
                while (!cancellation.IsCancellationRequested)
                {
                    var currentBatch = new List<T>(maxItemsInBatch);
                    // Cancels itself after maxBatchFillTime, which stops the builder loop before
                    // its next read.
                    using var batchBuilderBreaker = new System.Threading.CancellationTokenSource(maxBatchFillTime);

                    async Task BatchBuilder()
                    {
                        // Count and timeout are checked before MoveNextAsync, so no item is read
                        // and then dropped when the batch is full.
                        while (!batchBuilderBreaker.Token.IsCancellationRequested && currentBatch.Count < maxItemsInBatch && await enumerator.MoveNextAsync())
                            currentBatch.Add(enumerator.Current);
                    }

                    var delay = Task.Delay(maxBatchFillTime, cancellation);
                    // The timeout token is not passed to MoveNextAsync, so a read already waiting
                    // finishes first, and a slow source can stretch a batch past maxBatchFillTime.
                    var builder = Task.Run(BatchBuilder, batchBuilderBreaker.Token);
                    // wait for first task is done or with timeout or task is cancelled (invokes task builder stop)
                    var finishTask = await Task.WhenAny(delay, builder);
                    // if timeout and batch builder task still not completed - wait builder task to complete it gracefully
                    if (finishTask == delay)
                        await builder;
                    else if (currentBatch.Count == 0)
                        break;
                    // After a timeout this batch may be empty; it is still yielded. An empty batch
                    // without a timeout means the source is exhausted.
                    yield return currentBatch;
                }
            }
            finally
            {
                // Runs even when the consumer stops early or cancellation ends the loop.
                await enumerator.DisposeAsync();
            }
        }
    }
}
