/*
 * Gives each kind of browser request a fixed integer code, covering version and handshake queries,
 * element lookup and reading, clicks and text input, tab and navigation control, data extraction
 * and debugger attachment. The values are written out explicitly, so each code stays the same if
 * the members are reordered.
 */
namespace BrowserNative
{
    public enum ENativeMessage : int
    {
        GetVersion = 0,
        GetBrowserHwndForTabId = 1,
        GetHtmlIndex = 2,
        GetHtmlElemById = 3,
        GetHtmlRectangle = 4,
        GetHtmlValue = 5,
        ClickHtmlElem = 6,
        WriteTextHtmlElem = 7,
        FindBrowserTabs = 8,
        FindWebCtrlElements = 9,
        GetHtmlAttribute = 10,
        CheckHtmlElem = 11,
        HtmlGetSelectedItems = 12,
        HtmlSetSelectedItems = 13,
        GetHtmlFromPoint = 14,
        IsHtmlElemValid = 15,
        GetHtmlAttributesList = 16,
        GetSelectorAttributeNames = 17,
        SetHtmlAttribute = 18,
        GetFocusedHtmlElement = 19,
        SetFocusedHtmlElement = 20,
        GetTextFromScreenRect = 21,
        GetRectFromText = 22,
        InjectAndRunJs = 23,
        GetHtmlAttrValuesList = 24,
        GetHtmlDevicePixelRatio = 25,
        IgnoreNextKeystrokeEvent = 26,
        GetActiveTabId = 27,
        Navigate = 28,
        ReplaceTabAndNavigate = 29,
        CloseBrowser = 30,
        NavigationCommand = 31,
        Handshake = 32,
        GetTabCount = 33,
        GetHtmlAncestryInfo = 34,
        IsBrowserTabActive = 35,
        IsHtmlElemDisabled = 36,
        IsTabContentAccessible = 37,
        GetAttributeForElements = 38,
        GetHtmlValueForElements = 39,
        ScrollIntoView = 40,
        FindBrowserWithAttributes = 41,
        FindAllBrowsersWithAttributes = 42,
        ExtractData = 43,
        ExtractMetadata = 44,
        IsSamplePartOfANewColumn = 45,
        SimulateEvent = 46,
        GetSapFioriAllColLabels = 47,
        AttachDebugger = 48,
        DetachDebugger = 49,
        GetBrowserData = 50,
        SetBrowserData = 51,
        IsHtmlVisible = 52,
        FindSelectors = 53,
        SupportsDebugger = 54,

        /// <summary>
        /// Count follows the last code (54), so its value, 55, is the number of request kinds
        /// before it.
        /// </summary>
        Count
    }
}
