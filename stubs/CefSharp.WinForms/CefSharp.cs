// Stand-in for CefSharp's IWebBrowser, JavascriptResponse and WebBrowserExtensions.EvaluateScriptAsync, the members
// the hook reaches by type name through reflection.
using System;
using System.Threading.Tasks;

namespace CefSharp
{
    public interface IWebBrowser
    {
        string Address { get; }
        string Title { get; }
        bool IsLoading { get; }
    }

    /// <summary>
    /// Outcome of a script: Success with its Result (string, bool, number or null), or the error Message.
    /// </summary>
    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }

    public static class WebBrowserExtensions
    {
        /// <summary>
        /// Evaluates the script in the browser's page; the task is cancelled once the timeout passes.
        /// </summary>
        public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string script, TimeSpan? timeout = null)
        {
            return ((WinForms.ChromiumWebBrowser)browser).Page.EvaluateAsync(script, timeout);
        }
    }
}
