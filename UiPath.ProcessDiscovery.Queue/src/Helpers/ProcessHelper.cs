/*
 * Finds the parent of a running process and returns it as a Maybe, which is Nothing when the
 * parent can't be found. On Unix the parent id comes from procfs. On other systems the process's
 * performance-counter instance name is found, and its "Creating Process ID" counter gives the
 * parent id.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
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
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    return Process.GetProcessById(GetUnixParentProcessId(child.Id));
                var instanceName = FindIndexedProcessName(child);
                if (instanceName == null)
                    return Maybe<Process>.Nothing;
                using var counter = new PerformanceCounter("Process", "Creating Process ID", instanceName, true);
                return Process.GetProcessById((int)counter.NextValue());
            }
            catch
            {
                // Any exception from either branch ends as Nothing. This includes a parent that
                // has already exited, because GetProcessById then throws.
                return Maybe<Process>.Nothing;
            }
        }

        // Linux has no performance counters: the parent id is the field after the state in /proc/<pid>/stat
        public static int GetUnixParentProcessId(int processId)
        {
            var stat = File.ReadAllText($"/proc/{processId}/stat");
            // For example, "42 (my app) S 7 ..." becomes "S 7 ..." once ") " is skipped, and field
            // 1 is 7. The last ')' is used because the name itself may contain spaces or
            // parentheses.
            return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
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
                    // The first same-named instance gets the bare name and later ones get name#1,
                    // name#2 and so on, by their position in the GetProcessesByName list. The
                    // method returns null if the id is no longer listed.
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
