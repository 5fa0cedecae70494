/*
 * Recognises WebView2 browser controls for WPF or WinForms. It checks whether either WebView2
 * assembly is loaded, matches a visual's raw element by type name, and wraps a match in
 * BrowserWebView2.
 */
using System;
using System.Linq;


namespace UiPath.WebAppDotNetHook
{
    /// <summary>
    /// Interop for WebView2.
    /// <see href="https://learn.microsoft.com/en-us/microsoft-edge/webview2/how-to/communicate-dotnet-winrt"/>
    /// </summary>
    internal class BrowserDefWebView2 : BrowserDefBase
    {
        private const string WebView2WpfAssemblyName = "Microsoft.Web.WebView2.Wpf";
        private const string WebView2WpfTypeName = "Microsoft.Web.WebView2.Wpf.WebView2";
        private const string WebView2WinFormsTypeName = "Microsoft.Web.WebView2.WinForms.WebView2";
        private const string WebView2WinFormsAssemblyName = "Microsoft.Web.WebView2.WinForms";

        public override bool ProcessCouldContainBrowsers()
        {
            // True when the WinForms or the WPF WebView2 assembly is loaded under that exact
            // simple name.
            return CSharpTools.CurrentDomainContainsAnyAssembly(new string[] { WebView2WinFormsAssemblyName,
                                                                               WebView2WpfAssemblyName });
        }

        public override bool Matches(IVisual element)
        {
            var rawElement = element.RawElement;
            if (rawElement == null)
                return false;

            var typeName = rawElement.GetType().FullName;
            // Contains is used rather than equality, so any full type name that embeds one of
            // these names matches.
            return typeName.Contains(WebView2WpfTypeName) || typeName.Contains(WebView2WinFormsTypeName);
        }

        protected override IBrowser CreateBrowserInternal(IVisual element, string id)
        {
            return new BrowserWebView2(element, id);
        }

    }
}
