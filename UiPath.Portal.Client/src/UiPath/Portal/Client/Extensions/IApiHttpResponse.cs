using System;
using System.Net;
using System.Net.Http;

namespace UiPath.Portal.Client.Extensions
{
    /// <summary>
    /// IsSuccessful counts 3xx as success. HttpResponseMessage.IsSuccessStatusCode covers only
    /// 200-299, so the two can disagree. Errors are held in ErrorException, so check it along with
    /// IsSuccessful.
    /// </summary>
    public interface IApiHttpResponse
    { 
        /// <summary>
        /// True if the HTTP status code in the response is successful (200-399 inclusive).
        /// </summary>
        bool IsSuccessful { get; }

        /// <summary>
        /// The HTTP Status code associated with the response.
        /// </summary>
        HttpStatusCode StatusCode { get; }

        /// <summary>
        /// The Response body as string.
        /// </summary>
        string ContentString { get; set; }
        /// <summary>
        /// The HttpRequestMessage for this api call
        /// </summary>
        HttpRequestMessage RequestMessage { get; set; }

        /// <summary>
        /// The HttpResponseMessage for this api call
        /// </summary>
        HttpResponseMessage ResponseMessage { get; set; }

        /// <summary>
        /// The Response content as byte array.
        /// </summary>
        byte[] ContentByteArray { get; set; }

        /// <summary>
        /// If an error has occurred, it will be held in this property.
        /// </summary>
        Exception ErrorException { get; set; }
    }

    /// <summary>
    /// Data holds the deserialized body, while ContentString keeps the raw text.
    /// </summary>
    public interface IApiHttpResponse<T> : IApiHttpResponse
    {
        /// <summary>
        /// Holds the deserialized object from the body of the response.
        /// </summary>
        T Data { get; set; }
    }
}
