/*
 * Describes an executor by name and DLL path, plus a string-to-string property bag that starts
 * empty, so callers can add entries without a null check.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace UiPath.ProcessDiscovery.Queue.Settings
{
    [ExcludeFromCodeCoverage]
    public class QueueExecutor
    {
        public string Name { get; set; }
        public string DllPath { get; set; }
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }
}
