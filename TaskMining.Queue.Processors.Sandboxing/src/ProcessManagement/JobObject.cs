/*
 * Wraps a named Windows job object whose limits cover every process assigned to it. Settings are
 * staged through the two setters and pushed to the kernel when the disposable returned by
 * Configure is disposed. The first push creates the handle, and later pushes overwrite the limits
 * on that same handle. Assigning a process needs the handle, so a configuration must come first.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TaskMining.Queue.ProcessManagement
{
    /// <summary>
    /// Windows job object: the processes assigned to it share its limits (CPU rate cap, kill on close).
    /// Settings are applied when the object returned by <see cref="Configure"/> is disposed.
    /// </summary>
    public class JobObject
    {
        /// <summary>
        /// Information-class and flag values passed to SetInformationJobObject; they must equal the
        /// Windows constants they are named after.
        /// </summary>
        private const int JobObjectExtendedLimitInformationClass = 9;
        private const int JobObjectCpuRateControlInformationClass = 15;
        private const uint JobObjectLimitKillOnJobClose = 0x2000;
        private const uint JobObjectCpuRateControlEnable = 0x1;
        private const uint JobObjectCpuRateControlHardCap = 0x4;

        /// <summary>
        /// Guards _handle, so creation, limit updates and process assignment never interleave.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Stays zero until the first Apply; an AssignProcess before then hands the native call a
        /// zero handle, which fails and throws Win32Exception.
        /// </summary>
        private IntPtr _handle;

        public JobObject(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool KillProcessesOnJobClose { private get; set; }

        /// <summary>Fraction of the machine's CPU (0..1) the job's processes may use together.</summary>
        public double CpuMaxRate { private get; set; }

        /// <summary>
        /// Meant for a using block: set the properties inside it, and disposal applies them
        /// together; every disposal applies the current values again.
        /// </summary>
        public IDisposable Configure() => new Configuration(this);

        public void AssignProcess(Process process)
        {
            lock (_sync)
            {
                // A false return carries its cause in the last Win32 error, which the
                // parameterless Win32Exception constructor reads.
                if (!AssignProcessToJobObject(_handle, process.Handle))
                    throw new Win32Exception();
            }
        }

        private void Apply()
        {
            try
            {
                lock (_sync)
                {
                    if (_handle == IntPtr.Zero)
                    {
                        _handle = CreateJobObject(IntPtr.Zero, Name);
                        if (_handle == IntPtr.Zero)
                            throw new Win32Exception();
                    }

                    var limits = new ExtendedLimitInformation();
                    // All other basic limits stay zero, so with KillProcessesOnJobClose false the
                    // flags are zero and no basic limit is set.
                    limits.BasicLimitInformation.LimitFlags = KillProcessesOnJobClose ? JobObjectLimitKillOnJobClose : 0;
                    if (!SetInformationJobObject(_handle, JobObjectExtendedLimitInformationClass, ref limits, Marshal.SizeOf(limits)))
                        throw new Win32Exception();

                    // The rate is in hundredths of a percent, clamped to 1..10000: 0.25 gives
                    // 2500, 1.5 gives 10000, and 0 gives 1. With the hard-cap flag the job stays
                    // under the rate even when the CPU is otherwise idle.
                    var cpuRate = new CpuRateControlInformation
                    {
                        ControlFlags = JobObjectCpuRateControlEnable | JobObjectCpuRateControlHardCap,
                        // cycles per 10000, at least one
                        CpuRate = (uint)Math.Max(1, Math.Min(10000, Math.Round(CpuMaxRate * 10000)))
                    };
                    if (!SetInformationJobObject(_handle, JobObjectCpuRateControlInformationClass, ref cpuRate, Marshal.SizeOf(cpuRate)))
                        throw new Win32Exception();
                }
            }
            catch (Exception ex)
            {
                // Native and managed failures alike leave as JobConfigureException with the
                // original inside, so callers catch one type.
                throw new JobConfigureException($"Failed to configure job object '{Name}'", ex);
            }
        }

        /// <summary>
        /// Holds only the job, and its disposal is what triggers Apply, so leaving out the using
        /// leaves the settings unapplied.
        /// </summary>
        private sealed class Configuration : IDisposable
        {
            private readonly JobObject _job;

            public Configuration(JobObject job)
            {
                _job = job;
            }

            public void Dispose() => _job.Apply();
        }

        #region Native

        /// <summary>
        /// The sequential layouts mirror the native structures field for field. UIntPtr keeps
        /// pointer-sized members right in both 32- and 64-bit processes, and Marshal.SizeOf of the
        /// outer struct is the length the kernel checks.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BasicLimitInformation
        {
            public long PerProcessUserTimeLimit;
            public long PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize;
            public UIntPtr MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass;
            public uint SchedulingClass;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IoCounters
        {
            public ulong ReadOperationCount;
            public ulong WriteOperationCount;
            public ulong OtherOperationCount;
            public ulong ReadTransferCount;
            public ulong WriteTransferCount;
            public ulong OtherTransferCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ExtendedLimitInformation
        {
            public BasicLimitInformation BasicLimitInformation;
            public IoCounters IoInfo;
            public UIntPtr ProcessMemoryLimit;
            public UIntPtr JobMemoryLimit;
            public UIntPtr PeakProcessMemoryUsed;
            public UIntPtr PeakJobMemoryUsed;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CpuRateControlInformation
        {
            public uint ControlFlags;
            public uint CpuRate;
        }

        /// <summary>
        /// SetLastError lets Win32Exception pick up the native error code after a failed call. The
        /// two SetInformationJobObject overloads differ only in the struct passed by reference.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateJobObject(IntPtr jobAttributes, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimitInformation info, int infoLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref CpuRateControlInformation info, int infoLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        #endregion
    }
}
