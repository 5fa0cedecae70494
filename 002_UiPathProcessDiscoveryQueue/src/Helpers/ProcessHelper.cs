using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using TaskMining.Common;

namespace UiPath.ProcessDiscovery.Queue.Helpers
{
    [ExcludeFromCodeCoverage]
    public static class ProcessHelper
    {
        public static Maybe<Process> GetParentProcess(this Process child)
        {
            try
            {
                var instanceName = FindIndexedProcessName(child);
                if (instanceName == null)
                    return Maybe<Process>.Nothing;
                var counter = new PerformanceCounter("Process", "Creating Process ID", instanceName, true);
                return Process.GetProcessById((int)counter.NextValue());
            }
            catch
            {
                return Maybe<Process>.Nothing;
            }
        }

        private static string FindIndexedProcessName(Process process)
        {
            var id = process.Id;
            var name = process.ProcessName;
            var processesByName = Process.GetProcessesByName(name);

            var index = 0;
            foreach (var instance in processesByName)
            {
                if (instance.Id == id)
                {
                    if (index != 0)
                        return name + "#" + index;
                    return name;
                }
                index++;
            }

            return null;
        }
    }
}
