/*
 * Process-wide entry point that finds browsers inside the hosting app's UI. CreateInstance creates
 * the single WebApp, and the constructor connects a MessagePipe to a RequestHandler so that
 * incoming raw requests reach the handler. Each find method follows the same chain: get the
 * browser definition, build framework tools for a window, locate a visual with the definition's
 * predicate, then wrap it with CreateBrowser. Browser ids go through a weak-reference tracker, so
 * an id can outlive the object it names.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using UiPath.ManagedDotNetHook;

namespace UiPath.WebAppDotNetHook
{
    /// <summary>
    /// Singleton object that provides access to WebApp features.
    /// </summary>
    internal class WebApp : IWebApp
    {
        /// <summary>
        /// Stays null until CreateInstance has been called.
        /// </summary>
        public static IWebApp Instance
        {
            get { return s_webAppInstance; }
        }

        /// <summary>
        /// The instance is created only on the first call, but every call runs
        /// EnsureMessagingIsActive again, so callers can use it to restart messaging.
        /// </summary>
        public static IWebApp CreateInstance()
        {
            if (s_webAppInstance == null)
            {
                s_webAppInstance = new WebApp();
            }
            s_webAppInstance.EnsureMessagingIsActive();
            return s_webAppInstance;
        }

        private static IWebApp s_webAppInstance;

        /// <summary>
        /// Maps ids to browser objects through weak references, so a tracked object can be
        /// collected. FindBrowserFromId reports that case separately.
        /// </summary>
        private readonly WeakRefObjectIDGenerator _browserIdTracker = new WeakRefObjectIDGenerator();

        private readonly MessagePipe _messagePipe;
        private readonly RequestHandler _requestHandler = new RequestHandler();
        private bool _isAppCompatible = false;

        public WebApp()
        {
            // _requestHandler is set by its field initializer before this body runs, so its
            // ProcessRawRequest is already available to hand to the pipe.
            _messagePipe = new MessagePipe(_requestHandler.ProcessRawRequest);

            var processDef = BrowserDefRegistry.GetBrowserDefinition();
            // Compatibility is read once here. The find methods ask the browser definition again
            // on each call instead of using this flag.
            _isAppCompatible = processDef.ProcessCouldContainBrowsers();
            Logger.DTInfo($"WebApp creation - app is compatible {IsAppCompatible}.");

            EnsureMessagingIsActive();
        }

        public bool IsAppCompatible => _isAppCompatible;

        public void EnsureMessagingIsActive()
        {
            // Messaging is never started in an app that cannot contain browsers.
            if (IsAppCompatible)
                _messagePipe.EnsureMessagingIsActive();
        }

        public FindBrowserResultCode FindBrowserFromPoint(IntPtr hWnd, Point pt, out IBrowser browser)
        {
            browser = null;
            var processDef = BrowserDefRegistry.GetBrowserDefinition();
            if (!processDef.ProcessCouldContainBrowsers())
            {
                Logger.DTError("FindBrowserFromPoint failed - app not compatible with known browsers.");
                return FindBrowserResultCode.AppNotCompatible;
            }

            var tools = FrameworkToolsFactory.CreateTools(hWnd);
            if (tools == null)
            {
                Logger.DTError("FindBrowserFromPoint failed - could not create framework tools.");
                return FindBrowserResultCode.Fail;
            }

            // Matches serves as the predicate, so only a visual the browser definition accepts is
            // returned.
            var element = tools.FindElementFromPoint(pt, processDef.Matches);
            if (element == null)
            {
                Logger.DTError("FindBrowserFromPoint failed - no browser found.");
                return FindBrowserResultCode.BrowserNotFound;
            }

            var actualHwnd = element.GetElementHWnd();
            // The browser under the point must be in hWnd or one of its descendant windows.
            // Otherwise, for example when another window covers that point, the result is
            // BrowserNotFound rather than a browser in an unexpected window.
            if (actualHwnd != hWnd && !Win32NativeHelpers.IsAncestor(hWnd, actualHwnd))
            {
                Logger.DTError(
                    "FindBrowserFromPoint failed - found browser is not in the expected window. Is a dialog open?");
                return FindBrowserResultCode.BrowserNotFound;
            }

            browser = processDef.CreateBrowser(element);
            if (browser == null)
            {
                Logger.DTError(
                    "FindBrowserFromPoint failed - could not create browser instance from visual element.");
                return FindBrowserResultCode.Fail;
            }

            return FindBrowserResultCode.Success;
        }

        /// <summary>
        /// Same chain as FindBrowserFromPoint but starts from the focused element, and it has no
        /// window ancestry check.
        /// </summary>
        public FindBrowserResultCode FindBrowserFromFocus(IntPtr hWnd, out IBrowser browser)
        {
            browser = null;
            var processDef = BrowserDefRegistry.GetBrowserDefinition();
            if (!processDef.ProcessCouldContainBrowsers())
            {
                Logger.DTError("FindBrowserFromFocus failed - app not compatible with known browsers.");
                return FindBrowserResultCode.AppNotCompatible;
            }

            var tools = FrameworkToolsFactory.CreateTools(hWnd);
            if (tools == null)
            {
                Logger.DTError("FindBrowserFromFocus failed - could not create framework tools.");
                return FindBrowserResultCode.Fail;
            }

            var focused = tools.FindElementFromFocus(processDef.Matches);
            if (focused == null)
            {
                Logger.DTError("FindBrowserFromFocus failed - no browser found.");
                return FindBrowserResultCode.BrowserNotFound;
            }

            browser = processDef.CreateBrowser(focused);
            if (browser == null)
            {
                Logger.DTError(
                    "FindBrowserFromFocus failed - could not create browser instance from visual element.");
                return FindBrowserResultCode.Fail;
            }

            return FindBrowserResultCode.Success;
        }

        /// <summary>
        /// Resolves a browser from an id string. Unlike the other find methods it does not check
        /// ProcessCouldContainBrowsers first.
        /// </summary>
        public FindBrowserResultCode FindBrowserFromId(IntPtr hWnd, string browserId, out IBrowser browser)
        {
            browser = null;
            ObjectID id;
            try
            {
                // A string that ObjectID cannot parse yields Fail, not BrowserNotFound.
                id = ObjectID.Parse(browserId);
            }
            catch (Exception e)
            {
                Logger.DTError(
                    $"FindBrowserFromId failed - browser id={browserId} could not be converted to integer. Reason: {e.Message}");
                return FindBrowserResultCode.Fail;
            }

            var rawElement = _browserIdTracker.GetObjectFromId(id);
            if (rawElement == null)
            {
                // Both branches return BrowserNotFound. The ContainsId check only separates a
                // collected object from an id that was never tracked, for the log.
                if (_browserIdTracker.ContainsId(id))
                    Logger.DTError(
                        $"FindBrowserFromId failed - browser with id={browserId} was not found. _browserIdTracker contains the id, but the visual element was destroyed.");
                else
                    Logger.DTError(
                        $"FindBrowserFromId failed - browser with id={browserId} was not found. _browserIdTracker does not contain the given id.");
                return FindBrowserResultCode.BrowserNotFound;
            }

            var processDef = BrowserDefRegistry.GetBrowserDefinition();
            var tools = FrameworkToolsFactory.CreateTools(hWnd);
            if (tools == null)
            {
                Logger.DTError("FindBrowserFromId failed - could not create framework tools.");
                return FindBrowserResultCode.Fail;
            }

            // The tools built for hWnd must accept the stored raw object. If they cannot wrap it,
            // the browser is reported as not found.
            var element = tools.CreateVisualFromRaw(rawElement);
            if (element == null)
            {
                Logger.DTError(
                    "FindBrowserFromId failed - raw object browser stored in _browserIdTracker is not compatible with framework tools."
                );
                return FindBrowserResultCode.BrowserNotFound;
            }

            browser = processDef.CreateBrowser(element);
            if (browser == null)
            {
                Logger.DTError(
                    "FindBrowserFromId failed - could not create browser instance from visual element.");
                return FindBrowserResultCode.Fail;
            }

            return FindBrowserResultCode.Success;
        }

        public string GetObjectId(object obj)
        {
            // Returns null when the tracker yields no id for obj.
            if (_browserIdTracker.GetId(obj, out var id, out _))
            {
                return id.ToString();
            }

            return null; //not found
        }

        public List<IBrowser> FindAllBrowsersInApp()
        {
            uint processID = Win32Native.GetCurrentProcessId();
            // Only windows owned by this same thread are searched; FindBrowsersInWindow skips the
            // rest.
            uint targetThreadID = Win32Native.GetCurrentWin32ThreadId();
            var processWindows = Win32NativeHelpers.GetProcessTopLevelWindows(processID);

            var res = new FindAllBrowsersResult();
            res.TargetThreadId = targetThreadID;

            // The GCHandle lets the managed result object pass through the native callback's
            // IntPtr argument. The finally block frees it even if enumeration throws.
            var resHandle = System.Runtime.InteropServices.GCHandle.Alloc(res);
            try
            {
                foreach (var wnd in processWindows)
                {
                    // Each top-level window is checked itself first, then every child window
                    // through the EnumChildWindows callback.
                    FindBrowsersInWindow(wnd, res);
                    Win32Native.EnumWindowsProc enumChildWindowsProc = FindBrowsersInWindowProc;
                    Win32Native.EnumChildWindows(wnd, enumChildWindowsProc, System.Runtime.InteropServices.GCHandle.ToIntPtr(resHandle));
                }
            }
            finally
            {
                resHandle.Free();
            }

            return res.Browsers;
        }

        /// <summary>
        /// Unpacks the result object from the GCHandle passed as lParam. Because
        /// FindBrowsersInWindow returns true on every path, child enumeration is never stopped
        /// early.
        /// </summary>
        static bool FindBrowsersInWindowProc(IntPtr hWnd, IntPtr lParam)
        {
            var resHandle = System.Runtime.InteropServices.GCHandle.FromIntPtr(lParam);
            var res = resHandle.Target as FindAllBrowsersResult;

            return FindBrowsersInWindow(hWnd, res);
        }

        private static bool FindBrowsersInWindow(IntPtr hWnd, FindAllBrowsersResult res)
        {
            // Windows belonging to another thread are skipped, but true is still returned so
            // enumeration continues.
            if (Win32Native.GetWindowThreadProcessId(hWnd, out uint currThreadID) != res.TargetThreadId)
                return true;

            var browserDef = BrowserDefRegistry.GetBrowserDefinition();
            var tools = FrameworkToolsFactory.CreateTools(hWnd);
            if (tools == null)
            {
                Logger.DTInfo($"FindBrowsersInWindow - could not create framework tools for hwnd={hWnd:X}.");
                return true;
            }

            // A window whose tools report an already scanned ToolsWindow is skipped. Each visual
            // tree is walked at most once, and its browsers are not added twice.
            if (res.VisitedVisualTreeWnds.Contains(tools.ToolsWindow))
                return true; //window already visited

            //find all browsers
            var matchFunc = new Func<IVisual, bool>(visualElem =>
            {
                // CreateBrowser itself is the filter here rather than Matches. Elements for which
                // it returns null are ignored.
                var browserForBrowserTab = browserDef.CreateBrowser(visualElem);
                if (browserForBrowserTab != null)
                {
                    res.Browsers.Add(browserForBrowserTab);
                }

                // Returning false means no element ever counts as a match, so FindElement is not
                // cut short by a hit and the collecting happens as a side effect.
                return false;
            });
            tools.FindElement(matchFunc);
            // The tree is marked visited only after a full scan.
            res.VisitedVisualTreeWnds.Add(tools.ToolsWindow);

            return true;
        }

        public string GetMessagingEndpointName()
        {
            return _messagePipe.PipeEndpointName;
        }

        /// <summary>
        /// Shared state for one FindAllBrowsersInApp call, passed to each callback through the
        /// GCHandle. It holds the thread filter, the collected browsers and the visual trees
        /// already scanned.
        /// </summary>
        class FindAllBrowsersResult
        {
            public uint TargetThreadId { get; set; }
            public List<IBrowser> Browsers { get; set; } = new List<IBrowser>();
            public HashSet<IntPtr> VisitedVisualTreeWnds { get; set; } = new HashSet<IntPtr>();
        }
    }
}
