using System;
using System.Runtime.InteropServices;

using TaskMining.Common;

namespace UiPath.ProcessDiscovery.Queue.ResourcesManagement
{
    internal static class LastInputInfoChecker
    {
        [DllImport("user32.dll")]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("kernel32.dll")]
        static extern uint GetTickCount();

        public static Result<DateTime> GetLastInputDate()
        {
            LASTINPUTINFO lastInPut = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            if (GetLastInputInfo(ref lastInPut))
            {
                uint lastInputTick = lastInPut.dwTime;
                uint idleTime = GetTickCount() - lastInputTick;
                DateTime timestamp = DateTime.UtcNow;
                timestamp = timestamp.Subtract(TimeSpan.FromMilliseconds(idleTime));
                return Result.Success(timestamp);
            }
            else
            {
                return Result.Failure<DateTime>("Failed to retry raw GetLastInputInfo event info");
            }
        }

        struct LASTINPUTINFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 cbSize;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 dwTime;
        }
    }

    public class UserInteractionEventArgs : EventArgs
    {
        public readonly UserInteractionState CurrentState;

        public UserInteractionEventArgs(UserInteractionState currentState)
        {
            CurrentState = currentState;
        }
    }
}
