using System;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.TaskMining.Uploader.App.Core.Helpers
{
    public static class RetryService
    {
        /// <summary>
        /// Runs the action; after a failure waits the delay and runs it again, up to the number of attempts, and then
        /// rethrows the last failure.
        /// </summary>
        public static async Task<T> DoAsync<T>(Func<CancellationToken, Task<T>> action, TimeSpan delay, int attempts = 3)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return await action(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception) when (attempt < attempts)
                {
                    await Task.Delay(delay).ConfigureAwait(false);
                }
            }
        }
    }
}
