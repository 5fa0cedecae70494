/*
 * Turns HTTP status codes into user-facing error text and can show that text in a message box.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;

namespace UiPath.TaskMining.Uploader.App.Core
{
    class Utils
    {
        /// <summary>
        /// Key 0 stands for a failed connection, and the other keys are HTTP status codes.
        /// </summary>
        static readonly Dictionary<int, string> ErrorsMap = new Dictionary<int, string>
        {
            { 0, "Failed to connect to the server. Please check you network connection and firewall settings." },
            { 404, "No account matches the given email" },
            { 401, "Account is not admin" },
            { 428, "Email verification is incomplete. Please check inbox for password reset invitation from Auth0 to complete signup" },
            { 400, "Request doesn't have required information" }
        };

        /// <summary>
        /// Unmapped codes give a generic message. For example, 500 becomes "Service Error Code:
        /// 500".
        /// </summary>
        public static string GetErrorMessage(HttpStatusCode errCode)
        {
            var errorCode = (int)errCode;
            if (!ErrorsMap.ContainsKey(errorCode))
                return $"Service Error Code: {errorCode}";
            return ErrorsMap[errorCode];
        }

        public static void ShowError(HttpStatusCode errCode)
        {
            // The message box blocks the calling thread until it is closed.
            MessageBox.Show(Utils.GetErrorMessage(errCode), "Error", MessageBoxButton.OK);
        }
    }
}
