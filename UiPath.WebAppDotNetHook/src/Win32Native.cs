/*
 * Gives window enumeration, parent, class name and owner-thread lookups through user32 and
 * kernel32 on Windows. On Unix the same calls are answered from the WinForms controls of this
 * process: top-level windows are the open forms, children are nested controls and handles map back
 * through Control.FromHandle. The fallback only sees this process's own controls and never fails,
 * returning true from the enumerations. Thread ids on the fallback path are managed thread ids, so
 * ids from GetWindowThreadProcessId and GetCurrentWin32ThreadId can be compared with each other.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace UiPath.WebAppDotNetHook
{
    /// <summary>
    /// user32/kernel32 window functions. Where they don't exist (Mono on Linux) the windows are the
    /// WinForms controls of this process, found through Control.FromHandle.
    /// </summary>
    internal static class Win32Native
    {
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Decided once; any platform other than Unix uses the native calls.
        /// </summary>
        private static readonly bool IsWindows = Environment.OSVersion.Platform != PlatformID.Unix;

        public static bool EnumWindows(EnumWindowsProc cb, IntPtr lParam)
        {
            if (IsWindows)
                return NativeMethods.EnumWindows(cb, lParam);

            // The forms are copied to a list first, so a callback that opens or closes a form
            // doesn't break the loop; a callback returning false stops it.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!cb(form.Handle, lParam))
                    break;
            }
            return true;
        }

        public static bool EnumChildWindows(IntPtr parent, EnumWindowsProc cb, IntPtr lParam)
        {
            if (IsWindows)
                return NativeMethods.EnumChildWindows(parent, cb, lParam);

            // A handle that isn't a control of this process gives no callbacks.
            var control = Control.FromHandle(parent);
            if (control != null)
                VisitChildren(control, cb, lParam);
            return true;
        }

        public static IntPtr GetParent(IntPtr hWnd)
        {
            if (IsWindows)
                return NativeMethods.GetParent(hWnd);

            var parent = Control.FromHandle(hWnd)?.Parent;
            // Zero both when the control has no parent and when the handle is unknown.
            return parent != null ? parent.Handle : IntPtr.Zero;
        }

        /// <summary>
        /// 0 on failure; X11 windows have no class names.
        /// </summary>
        public static int GetClassName(IntPtr hWnd, StringBuilder buf, int maxCount)
        {
            return IsWindows ? NativeMethods.GetClassName(hWnd, buf, maxCount) : 0;
        }

        /// <summary>
        /// Returns the id of the thread that owns the window. On Linux that is known only for the calling
        /// thread: a window of another thread gives 0.
        /// </summary>
        public static uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId)
        {
            if (IsWindows)
                return NativeMethods.GetWindowThreadProcessId(hWnd, out processId);

            var control = Control.FromHandle(hWnd);
            // Any handle known as a control belongs to this process.
            processId = control != null ? GetCurrentProcessId() : 0;
            // InvokeRequired is false only on the thread that created the control, so that thread
            // gets its own id and every other thread gets 0.
            return control != null && !control.InvokeRequired ? GetCurrentWin32ThreadId() : 0;
        }

        public static uint GetCurrentProcessId()
        {
            return IsWindows ? NativeMethods.GetCurrentProcessId() : (uint)Process.GetCurrentProcess().Id;
        }

        public static uint GetCurrentWin32ThreadId()
        {
            // The managed thread id matches what GetWindowThreadProcessId returns on this path, so
            // owner checks still work.
            return IsWindows ? NativeMethods.GetCurrentThreadId() : (uint)Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Depth first over nested controls; a false from the callback at any depth is passed up
        /// and ends the whole walk.
        /// </summary>
        private static bool VisitChildren(Control parent, EnumWindowsProc cb, IntPtr lParam)
        {
            foreach (Control child in parent.Controls)
            {
                if (!cb(child.Handle, lParam) || !VisitChildren(child, cb, lParam))
                    return false;
            }
            return true;
        }

        private static class NativeMethods
        {
            [DllImport("user32.dll")]
            public static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);

            [DllImport("user32.dll")]
            public static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc cb, IntPtr lParam);

            [DllImport("user32.dll")]
            public static extern IntPtr GetParent(IntPtr hWnd);

            /// <summary>
            /// Unicode, so the name is written into the StringBuilder as UTF-16.
            /// </summary>
            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            public static extern int GetClassName(IntPtr hWnd, StringBuilder buf, int maxCount);

            [DllImport("user32.dll")]
            public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

            [DllImport("kernel32.dll")]
            public static extern uint GetCurrentProcessId();

            [DllImport("kernel32.dll")]
            public static extern uint GetCurrentThreadId();
        }
    }
}
