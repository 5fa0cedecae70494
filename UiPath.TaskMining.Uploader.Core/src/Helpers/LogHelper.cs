using Microsoft.Extensions.Logging;
using UiPath.Portal.Client.Core;

namespace TaskMining.Common.Helpers
{
    public static class LogHelper
    {
        /// <summary>
        /// Connectivity errors log a warning with the inner message and no stack trace. Other
        /// errors log status, method, URI and body, and any of these may be null.
        /// </summary>
        public static void LogApiException(this ILogger logger, ApiRequestException ex, string message, bool connectivityRelated = false)
        {
            var response = ex.Response;
            if (connectivityRelated)
            {
                logger.LogWarning("{Message}: {Error}", message, ex.InnerException?.Message ?? ex.Message);
                return;
            }

            logger.LogError(ex, "{Message}. Status: {StatusCode}, request: {Method} {Uri}, response: {Content}", message,
                response?.StatusCode, response?.RequestMessage?.Method, response?.RequestMessage?.RequestUri, response?.ContentString);
        }
    }
}
