using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace UiPath.TaskMining.Uploader.Core.Extensions;

public static class TaskExtensions
{
    /// <summary>
    /// Lets the task run without waiting for it; its failure is logged.
    /// </summary>
    public static void RunAndForget(this Task task, ILogger logger)
    {
        task.ContinueWith(t => logger?.LogError(t.Exception?.Flatten(), "A background operation failed"),
            TaskContinuationOptions.OnlyOnFaulted);
    }
}
