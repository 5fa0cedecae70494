/*
 * Recognises CefSharp browser controls. It does a quick check for CefSharp-related assemblies in
 * the app domain, tests a visual's raw element by type name, and wraps a match in BrowserCefSharp.
 */
using System;
using System.Linq;

namespace UiPath.WebAppDotNetHook
{
    internal class BrowserDefCefSharp : BrowserDefBase
    {
        private const string CefSharpWpfTypeName = "CefSharp.Wpf.ChromiumWebBrowser";
        private const string CefSharpWpfAssemblyName = "CefSharp.Wpf";
        private const string CefSharpWinFormsTypeName = "CefSharp.WinForms.ChromiumWebBrowser";
        private const string CefSharpWinFormsAssemblyName = "CefSharp.WinForms";
        private const string NwbcCefWrapperAssemblyName = "NwbcCefWrapper";

        public override bool ProcessCouldContainBrowsers()
        {
            // True if at least one of the three assembly simple names is loaded.
            return CSharpTools.CurrentDomainContainsAnyAssembly(new string[] { CefSharpWpfAssemblyName,
                                                                               CefSharpWinFormsAssemblyName,
                                                                               NwbcCefWrapperAssemblyName});
        }

        public override bool Matches(IVisual element)
        {
            var rawElement = element.RawElement;
            if (rawElement == null)
                return false;

            var typeName = rawElement.GetType().FullName;
            // This is a substring match on the full type name, so any type whose name contains
            // either control name also matches. Null raw elements are rejected above.
            return typeName.Contains(CefSharpWpfTypeName) || typeName.Contains(CefSharpWinFormsTypeName);
        }

        protected override IBrowser CreateBrowserInternal(IVisual element, string id)
        {
            return new BrowserCefSharp(element, id);
        }
    }
}
