using System;
using System.Collections.Generic;
using System.Windows;

namespace UiPath.WebAppDotNetHook
{
    /// <summary>
    /// Values are implicit, so inserting a code renumbers every later one. Invalid is 0 and is the
    /// default for an unassigned result.
    /// </summary>
    public enum FindBrowserResultCode
    {
        Invalid = 0,
        Success,
        /// <summary>
        /// Failed to find browser. This error code is used wheneven an unexpected error occurs (exception or invalid state).
        /// </summary>
        Fail,
        AppNotCompatible, //app known not to contain any chromium browsers
        ZeroBrowsersDetected, //zero browsers found in app
        BrowserNotFound //multiple browsers found in app, but the argument did not match any of them
    }

    interface IScriptInputs
    {
        string InputJson { get; set; }
        TimeSpan? Timeout { get; set; }
    }

    /// <summary>
    /// For the Find methods, browser is null on every result other than Success.
    /// </summary>
    interface IWebApp
    {
        bool IsAppCompatible { get; }

        FindBrowserResultCode FindBrowserFromPoint(IntPtr hWnd, Point pt, out IBrowser browser);
        FindBrowserResultCode FindBrowserFromFocus(IntPtr hWnd, out IBrowser browser);
        FindBrowserResultCode FindBrowserFromId(IntPtr hWnd, string browserId, out IBrowser browser);
        List<IBrowser> FindAllBrowsersInApp();
        String GetObjectId(object browser);

        string GetMessagingEndpointName();
        void EnsureMessagingIsActive();
    }
}
