using System;
using System.Diagnostics;

namespace TaskMining.Uploader.App.Core.Helpers
{
    public static class BrowserHelper
    {
        /// <summary>
        /// Opens the URL in the system browser. When no browser can be started the sign-in goes on waiting: the login view
        /// shows the same link to open or copy.
        /// </summary>
        public static void OpenUri(string uri)
        {
            try
            {
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                Trace.TraceWarning($"Could not open the browser on {uri}: {exception.Message}");
            }
        }
    }
}
