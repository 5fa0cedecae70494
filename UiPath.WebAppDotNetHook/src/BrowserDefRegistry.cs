/*
 * Builds the browser definition that combines the CefSharp and WebView2 definitions.
 */
namespace UiPath.WebAppDotNetHook
{
    internal class BrowserDefRegistry
    {
        public static IBrowserDefinition GetBrowserDefinition()
        {
            return new BrowserDefMultiple(new BrowserDefCefSharp(), new BrowserDefWebView2());
        }
    }
}
