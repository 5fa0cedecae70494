/*
 * Gives the current time in UTC, either as a DateTime or as whole seconds since the Unix epoch.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace UiPath.ProcessDiscovery.Queue.Helpers
{
    [ExcludeFromCodeCoverage]
    public class QueueDateHelper
    {
        public static DateTime GetCurrentDateTime() => DateTime.UtcNow;
        public static long GetCurrentDateTimestamp() => new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();
    }
}
