/*
 * Exception that carries a failed API response. The response's ErrorException becomes the inner
 * exception, and a null custom message falls back to the default text.
 */
#region

using System;
using UiPath.Portal.Client.Extensions;

#endregion

namespace UiPath.Portal.Client.Core
{
    public class ApiRequestException : Exception
    {
        public ApiRequestException(IApiHttpResponse response) :
            base("Failed to execute Api Request", response.ErrorException)
        {
            Response = response;
        }

        public ApiRequestException(IApiHttpResponse response, string customMessage) :
            base(customMessage ?? "Failed to execute Api Request", response.ErrorException)
        {
            Response = response;
        }

        public IApiHttpResponse Response { get; }
    }
}
