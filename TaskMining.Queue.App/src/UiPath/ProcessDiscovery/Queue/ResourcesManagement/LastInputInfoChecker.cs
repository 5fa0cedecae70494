/*
 * Returns the UTC time of the last user input as a Result. On Unix it uses the X11 screen saver
 * extension's idle time; elsewhere it uses Win32 GetLastInputInfo measured against GetTickCount.
 * Also defines event args that carry a UserInteractionState.
 */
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

        [DllImport("libX11.so.6")]
        static extern IntPtr XOpenDisplay(IntPtr displayName);

        [DllImport("libX11.so.6")]
        static extern IntPtr XDefaultRootWindow(IntPtr display);

        [DllImport("libXss.so.1")]
        static extern IntPtr XScreenSaverAllocInfo();

        [DllImport("libXss.so.1")]
        static extern int XScreenSaverQueryInfo(IntPtr display, IntPtr drawable, IntPtr info);

        /// <summary>
        /// Opened on first use and kept for the life of the process. A zero display means it is not
        /// yet opened or opening failed, so a failed open is tried again on the next call.
        /// </summary>
        private static IntPtr _display, _screenSaverInfo;

        public static Result<DateTime> GetLastInputDate()
        {
            // Every platform reported as Unix takes the X11 path.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                return GetX11LastInputDate();

            // cbSize must hold the struct size (8 bytes) before the call, as Win32 requires.
            LASTINPUTINFO lastInput = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            if (GetLastInputInfo(ref lastInput))
            {
                uint lastInputTick = lastInput.dwTime;
                // Unsigned subtraction wraps, so the gap stays correct across the tick counter
                // rollover: a current tick of 5 and a last input of 4294967291 give 10 ms.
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

        // Linux has no user32: the X server's screen saver extension gives the time since the last input
        private static Result<DateTime> GetX11LastInputDate()
        {
            if (_display == IntPtr.Zero)
            {
                _display = XOpenDisplay(IntPtr.Zero);
                _screenSaverInfo = XScreenSaverAllocInfo();
            }

            if (_display == IntPtr.Zero || XScreenSaverQueryInfo(_display, XDefaultRootWindow(_display), _screenSaverInfo) == 0)
                return Result.Failure<DateTime>("Failed to query the X screen saver idle time");

            // XScreenSaverInfo { Window window; int state; int kind; unsigned long til_or_since; unsigned long idle; ... }
            var idleMilliseconds = Marshal.ReadIntPtr(_screenSaverInfo, 2 * IntPtr.Size + 8).ToInt64();
            // The idle offset skips the window handle, the two ints and til_or_since: 8+4+4+8 = 24
            // = 2*8+8 bytes on 64-bit, and 4+4+4+4 = 16 bytes on 32-bit.
            return Result.Success(DateTime.UtcNow.Subtract(TimeSpan.FromMilliseconds(idleMilliseconds)));
        }

        /// <summary>
        /// Mirrors the Win32 LASTINPUTINFO layout as two 32-bit unsigned fields.
        /// </summary>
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
