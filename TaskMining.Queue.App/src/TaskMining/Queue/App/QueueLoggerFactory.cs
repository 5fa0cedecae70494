/*
 * Creates a logger for category type T from the given factory.
 */
using Microsoft.Extensions.Logging;

namespace TaskMining.Queue.App
{
    internal static class QueueLoggerFactory
    {
        public static ILogger<T> Create<T>(ILoggerFactory loggerFactory) => loggerFactory.CreateLogger<T>();
    }
}
