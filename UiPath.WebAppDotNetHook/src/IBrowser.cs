/*
 * Abstractions for locating and driving embedded browsers. IFrameworkTools walks a UI visual tree
 * by predicate, starting from a point, from focus or from the whole tree. IBrowserDefinition
 * decides which visuals are browsers and builds IBrowser objects from them. IBrowser exposes the
 * window, script execution and state queries that report through RequestResultCode.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace UiPath.WebAppDotNetHook
{
    interface IBrowser
    {
        String Id { get; }

        IntPtr BrowserWindow { get; }
        IVisual VisualElement { get; }

        Task<RequestResultRaw> ExecuteScript(string script, TimeSpan? timeout = null);

        bool IsActive();
        RequestResultCode IsLoading(out bool isLoading);
        RequestResultCode GetTitle(out string title);
        RequestResultCode GetURL(out string url);
    }

    interface IFrameworkTools
    {
        IntPtr ToolsWindow { get; }

        /// <summary>
        /// matchFunc decides which visual counts as a hit, and WebApp passes the browser
        /// definition's Matches here.
        /// </summary>
        IVisual FindElementFromPoint(Point pt, Func<IVisual, bool> matchFunc);
        IVisual FindElementFromFocus(Func<IVisual, bool> matchFunc);
        IVisual FindElement(Func<IVisual, bool> matchFunc);

        Rect? GetTopmostWindowPosition(IVisual element);
        Rect? GetElementPosition(IVisual element);

        IVisual CreateVisualFromRaw(Object elem);
    }

    interface IVisual
    {
        object RawElement { get; }

        bool IsActive(); //visible and enabled
        IntPtr GetElementHWnd();
    }

    interface IBrowserDefinition
    {
        bool ProcessCouldContainBrowsers();
        bool Matches(IVisual element);
        IBrowser CreateBrowser(IVisual element);
    }
}
