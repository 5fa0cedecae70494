/*
 * Swaps the field to null atomically, so repeated or concurrent calls dispose the object only
 * once.
 */
using System;
using System.Threading;

namespace TaskMining.Common.Helpers
{
    public static class DisposeHelper
    {
        public static void DisposeAndCleanupField<T>(ref T field) where T : class, IDisposable
            => Interlocked.Exchange(ref field, null)?.Dispose();
    }
}
