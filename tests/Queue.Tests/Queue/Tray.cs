/*
 * Runs a private Xvfb display, claims the _NET_SYSTEM_TRAY_S0 selection on it so a tray icon asks
 * to dock there, and drives that icon through raw Xlib and XTest calls. The constructor picks a
 * free display number, waits for the server to accept a connection and claims the selection. The
 * app under test is pointed at Display. ClickFirstMenuItem then drains pending X events looking
 * for the dock request, places and maps the icon at a fixed spot, and right-clicks it. It then
 * looks among the root window's children for a viewable window taller than 40 pixels and
 * left-clicks near its top. Dispose closes the connection and ends the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Program.Tests.Queue
{
    /// <summary>
    /// An X display of the test's own with a system tray on it: it owns the tray selection, so the Queue App's tray icon docks
    /// here; it shows the icon and clicks the first item of the icon's menu with pointer events faked through XTest.
    /// </summary>
    public sealed class Tray : IDisposable
    {
        /// <summary>
        /// X11 constants: 33 is the ClientMessage event type, and 2 is the IsViewable value of
        /// map_state.
        /// </summary>
        private const int ClientMessage = 33, IsViewable = 2;
        /// <summary>
        /// Owned here and killed in Dispose.
        /// </summary>
        private readonly Process _xvfb;
        private readonly IntPtr _display;
        /// <summary>
        /// The docked icon's window, IntPtr.Zero until a dock request has been seen. Once set,
        /// later calls skip the event loop.
        /// </summary>
        private IntPtr _icon;

        public Tray()
        {
            // Starts at 300 and moves past each number whose lock file exists; if /tmp/.X300-lock
            // is present, the display becomes :301.
            var number = 300;
            while (File.Exists($"/tmp/.X{number}-lock")) number++;
            Display = ":" + number;
            // -nolisten tcp keeps the server on its local socket only.
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", Display + " -screen 0 1280x800x24 -nolisten tcp") { UseShellExecute = false });
            // Up to 50 attempts 100 ms apart, about 5 seconds, because the server takes a moment
            // to accept connections.
            for (var i = 0; i < 50 && (_display = XOpenDisplay(Display)) == IntPtr.Zero; i++) Thread.Sleep(100);
            if (_display == IntPtr.Zero)
            {
                // The server is killed before throwing, since Dispose never runs when the
                // constructor fails.
                _xvfb.Kill();
                throw new InvalidOperationException("Xvfb did not start on " + Display);
            }

            // A 1x1 window that is never mapped; it only serves as the selection owner.
            var owner = XCreateSimpleWindow(_display, XDefaultRootWindow(_display), 0, 0, 1, 1, 0, UIntPtr.Zero, UIntPtr.Zero);
            // A time of zero is CurrentTime in X11. Owning this selection is what makes a tray
            // icon send its dock request to this display.
            XSetSelectionOwner(_display, XInternAtom(_display, "_NET_SYSTEM_TRAY_S0", false), owner, IntPtr.Zero);
            // Requests are buffered by Xlib until flushed.
            XFlush(_display);
        }

        public string Display { get; }

        /// <summary>Opens the icon's menu with a right click and clicks its first item.</summary>
        public void ClickFirstMenuItem()
        {
            // 24 longs match the size of the XEvent union on 64-bit.
            var ev = new long[24];
            // Stops once an icon is found or no event is pending. A dock request that hasn't
            // arrived yet leaves _icon unset, and the call throws below.
            while (_icon == IntPtr.Zero && XPending(_display) > 0 && XNextEvent(_display, ev) == 0)
            {
                // With 8-byte slots, ev[0] holds the event type and data.l[1], the opcode, falls
                // at ev[8]; opcode 0 is the dock request.
                if ((int)ev[0] == ClientMessage && ev[8] == 0) // SYSTEM_TRAY_REQUEST_DOCK, the icon's window in data.l[2]
                {
                    _icon = (IntPtr)ev[9];
                    // Puts the icon at 600,400 and 24x24, so its centre is the 612,412 clicked
                    // below.
                    XMoveResizeWindow(_display, _icon, 600, 400, 24, 24);
                    XMapSubwindows(_display, _icon);
                    XMapWindow(_display, _icon);
                    XFlush(_display);
                    // Gives the icon time to draw after mapping before it is clicked.
                    Thread.Sleep(500);
                }
            }

            if (_icon == IntPtr.Zero) throw new InvalidOperationException("No tray icon docked");
            // Button 3 is a right click at the icon's centre.
            Click(612, 412, 3);
            // Polls up to 50 times, 100 ms apart, for the menu window to appear.
            for (var i = 0; i < 50; i++, Thread.Sleep(100))
            {
                // Lists the root window's direct children as a native array of window handles.
                XQueryTree(_display, XDefaultRootWindow(_display), out _, out _, out var children, out var count);
                var attributes = new int[34]; // XWindowAttributes: x, y, width, height, ..., map_state at byte 92
                // With the 136-byte layout, attributes[0..3] are x, y, width and height, and
                // attributes[23] is map_state.
                for (var c = 0; c < count; c++)
                {
                    var window = Marshal.ReadIntPtr(children, c * IntPtr.Size);
                    // Takes the first viewable child other than the icon that is taller than 40
                    // pixels as the menu.
                    if (window != _icon && XGetWindowAttributes(_display, window, attributes) != 0 && attributes[23] == IsViewable && attributes[3] > 40)
                    {
                        Thread.Sleep(200);
                        // A left click centred horizontally and 12 pixels below the menu's top,
                        // where the first item is expected.
                        Click(attributes[0] + attributes[2] / 2, attributes[1] + 12, 1);
                        return;
                    }
                }
            }

            throw new InvalidOperationException("The tray icon's menu did not open");
        }

        private void Click(int x, int y, uint button)
        {
            // Screen -1 moves the pointer on the current screen; the zero delay sends the event at
            // once.
            XTestFakeMotionEvent(_display, -1, x, y, UIntPtr.Zero);
            // A press and then a release make one click of the given button.
            XTestFakeButtonEvent(_display, button, true, UIntPtr.Zero);
            XTestFakeButtonEvent(_display, button, false, UIntPtr.Zero);
            XFlush(_display);
        }

        /// <summary>
        /// The connection is closed before the server is killed.
        /// </summary>
        public void Dispose()
        {
            XCloseDisplay(_display);
            _xvfb.Kill();
            _xvfb.WaitForExit(5000);
        }

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] private static extern IntPtr XCreateSimpleWindow(IntPtr display, IntPtr parent, int x, int y, uint width, uint height, uint borderWidth, UIntPtr border, UIntPtr background);
        [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] private static extern int XSetSelectionOwner(IntPtr display, IntPtr selection, IntPtr owner, IntPtr time);
        [DllImport("libX11.so.6")] private static extern int XPending(IntPtr display);
        /// <summary>
        /// Fills the caller's 24-long buffer with the next event, blocking if none is queued;
        /// ClickFirstMenuItem only calls it after XPending says one is there.
        /// </summary>
        [DllImport("libX11.so.6")] private static extern int XNextEvent(IntPtr display, long[] xevent);
        [DllImport("libX11.so.6")] private static extern int XMoveResizeWindow(IntPtr display, IntPtr window, int x, int y, uint width, uint height);
        [DllImport("libX11.so.6")] private static extern int XMapSubwindows(IntPtr display, IntPtr window);
        [DllImport("libX11.so.6")] private static extern int XMapWindow(IntPtr display, IntPtr window);
        [DllImport("libX11.so.6")] private static extern int XFlush(IntPtr display);
        [DllImport("libX11.so.6")] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out uint count);
        /// <summary>
        /// The attributes are received as 34 ints (136 bytes); only the int-sized fields read above
        /// are used.
        /// </summary>
        [DllImport("libX11.so.6")] private static extern int XGetWindowAttributes(IntPtr display, IntPtr window, int[] attributes);
        [DllImport("libXtst.so.6")] private static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, UIntPtr delay);
        [DllImport("libXtst.so.6")] private static extern int XTestFakeButtonEvent(IntPtr display, uint button, bool press, UIntPtr delay);
    }
}
