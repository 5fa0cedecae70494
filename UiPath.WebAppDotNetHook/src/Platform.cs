/*
 * Wraps WinForms controls and WPF elements behind IVisual, exposing the raw object, an
 * enabled-and-visible check and the native window handle. It also supplies Win32 window helpers.
 * These pass managed objects through the native enumeration callbacks' lParam using a GCHandle,
 * allocated before the enumeration and freed in finally after it returns. Visiting child windows
 * supports the Chromium window search, listing top-level windows filters them by process id, and
 * the ancestor check walks parent handles.
 */
using System;
using System.Windows.Forms;
using System.Windows.Automation;
using System.Windows;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UiPath.ManagedDotNetHook;

namespace UiPath.WebAppDotNetHook
{
    internal class WinFormsVisual : IVisual
    {
        private Control _winFormsControl;
        /// <summary>
        /// Returns null for a null control, so callers must check the result.
        /// </summary>
        public static WinFormsVisual Create(Control c)
        {
            if (c == null)
            {
                return null;
            }
            return new WinFormsVisual(c);
        }

        private WinFormsVisual(Control c)
        {
            _winFormsControl = c;
        }
        public Control WinFormsControl { get { return _winFormsControl; } }

        public object RawElement { get { return WinFormsControl; } }

        public bool IsActive()
        {
            return WinFormsControl.Enabled && WinFormsControl.Visible;
        }
        public IntPtr GetElementHWnd()
        {
            // Reading Control.Handle creates the native window if it does not exist yet.
            return WinFormsControl.Handle;
        }
    }

    internal class WPFVisual : IVisual
    {
        private UIElement _wpfElement;
        public static WPFVisual Create(UIElement c)
        {
            if (c == null)
            {
                return null;
            }
            return new WPFVisual(c);
        }

        private WPFVisual(UIElement c)
        {
            _wpfElement = c;
        }
        public UIElement WPFElement { get { return _wpfElement; } }
        public object RawElement { get { return WPFElement; } }

        public bool IsActive()
        {
            return WPFElement.IsEnabled && WPFElement.IsVisible;
        }
        /// <summary>
        /// Requires the element to be connected to a presentation source that is an HwndSource. The
        /// handle returned is that of the hosting window, not one belonging to the element alone.
        /// </summary>
        public IntPtr GetElementHWnd()
        {
            return ((System.Windows.Interop.HwndSource)(System.Windows.PresentationSource.FromVisual(WPFElement))).Handle;
        }
    }


    internal static class Win32NativeHelpers
    {
        /// <summary>
        /// Shared between GetProcessTopLevelWindows and its callback, which appends each top-level
        /// window owned by TargetPID.
        /// </summary>
        private class GetTopLevelWindowsResult
        {
            public uint TargetPID { get; set; }
            public List<IntPtr> HWnds { get; set; } = new List<IntPtr>();
        }

        public static List<IntPtr> GetProcessTopLevelWindows(uint pid)
        {

            var resultObject = new GetTopLevelWindowsResult { TargetPID = pid };
            // The GCHandle lets the callback recover this object from lParam, and it is freed in
            // finally even if EnumWindows throws.
            var resultHandle = GCHandle.Alloc(resultObject);
            try
            {
                Win32Native.EnumWindows(GetProcessTopLevelWindowsProc, GCHandle.ToIntPtr(resultHandle));
            }
            finally
            {
                resultHandle.Free();
            }

            // Windows come back in EnumWindows order, and a process id with no windows gives an
            // empty list.
            return resultObject.HWnds;
        }

        //check if ancestorHWnd is an ancestor of hWnd
        public static bool IsAncestor(IntPtr hWnd, IntPtr ancestorHWnd)
        {
            // GetParent returns zero at the top of the chain, which ends the walk.
            IntPtr sentinel = new IntPtr(0);
            IntPtr currHWnd = Win32Native.GetParent(hWnd);

            // Caps the walk at 200 parents; reaching the cap logs a warning and returns false.
            const int IterationLimit = 200;
            int iteration = 0;
            //prevent infinite loop
            for (; iteration < IterationLimit && currHWnd != sentinel; currHWnd = Win32Native.GetParent(currHWnd), ++iteration)
            {
                // hWnd itself is never compared, only its parents, so a window is not its own
                // ancestor.
                if (currHWnd == ancestorHWnd)
                    return true;
            }

            if (iteration >= IterationLimit)
                Logger.DTWarning("IsAncestor hit the iteration limit of " + IterationLimit);

            return false;
        }

        public static void VisitChildWindows(IntPtr hWnd, Func<IntPtr, bool> visitFunc)
        {
            if (visitFunc == null)
                return;

            var visitFuncHandle = GCHandle.Alloc(visitFunc);
            // Held in a local so the delegate stays reachable for the whole native enumeration.
            Win32Native.EnumWindowsProc enumChildWindowsDelegate = VisitChildWindowsProc;

            try
            {
                // The visitor's boolean return decides whether the enumeration continues, and
                // false stops it.
                Win32Native.EnumChildWindows(hWnd, enumChildWindowsDelegate, GCHandle.ToIntPtr(visitFuncHandle));
            }
            finally
            {
                visitFuncHandle.Free();
            }
        }

        public static string GetClassName(IntPtr hWnd)
        {
            //max is 256
            const int classNameTextLenMax = 256;
            var textBuffer = new System.Text.StringBuilder(classNameTextLenMax);
            var retVal = Win32Native.GetClassName(hWnd, textBuffer, textBuffer.Capacity);

            // Zero means GetClassName failed, for example on an invalid handle, and null is
            // returned; callers test the result with "is string".
            if (retVal == 0)
                return null;

            return textBuffer.ToString();
        }

        private static bool VisitChildWindowsProc(IntPtr hWnd, IntPtr lParam)
        {
            GCHandle pinnedCallback = GCHandle.FromIntPtr(lParam);
            // Recovers the visitor delegate from the GCHandle that VisitChildWindows passed as
            // lParam.
            Func<IntPtr, bool> visitFunc = pinnedCallback.Target as Func<IntPtr, bool>;
            return visitFunc(hWnd);
        }

        private static bool GetProcessTopLevelWindowsProc(IntPtr hWnd, IntPtr lParam)
        {
            GCHandle pinnedCallback = GCHandle.FromIntPtr(lParam);
            GetTopLevelWindowsResult resultObject = pinnedCallback.Target as GetTopLevelWindowsResult;

            UInt32 processId;
            Win32Native.GetWindowThreadProcessId(hWnd, out processId);

            if (processId == resultObject.TargetPID)
                resultObject.HWnds.Add(hWnd);

            // Always continues, so every top-level window is checked.
            return true;
        }
    }
}
