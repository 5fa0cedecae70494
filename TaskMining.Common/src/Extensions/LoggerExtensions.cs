/*
 * Logs a failure's error text and exception under a caller's message, in the form "message:
 * error". The Result overload logs only failures and does nothing on success.
 */
using System;
using Microsoft.Extensions.Logging;

namespace TaskMining.Common.Extensions
{
    public static class LoggerExtensions
    {
        public static void LogResultError(this ILogger logger, string message, string error, Exception exception)
            => logger.LogError(exception, "{Message}: {Error}", message, error);

        public static void LogResultError(this ILogger logger, string message, Result result)
        {
            if (result.IsFailure)
            {
                logger.LogResultError(message, result.Error, result.Exception);
            }
        }
    }
}
