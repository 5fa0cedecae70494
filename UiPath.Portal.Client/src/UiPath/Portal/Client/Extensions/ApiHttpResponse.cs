/*
 * Result envelope returned by the ExecuteAsync extensions in place of throwing. It carries the
 * request, the raw response, the body read from it and any exception raised along the way.
 */
using System;
using System.Net;
using System.Net.Http;

namespace UiPath.Portal.Client.Extensions
{
    public class ApiHttpResponse : IApiHttpResponse
    {
        /// <summary>
        /// Needs both no captured exception and a 2xx response; a missing response counts as
        /// failure.
        /// </summary>
        public bool IsSuccessful => this.ErrorException == null && (this.ResponseMessage?.IsSuccessStatusCode ?? false);

        /// <summary>
        /// With no response, as after a transport failure or a rejected circuit-breaker call,
        /// StatusCode reads ExpectationFailed. A NotFound check therefore never matches a failed
        /// send.
        /// </summary>
        public HttpStatusCode StatusCode => this.ResponseMessage?.StatusCode ?? HttpStatusCode.ExpectationFailed;

        public string ContentString { get; set; }

        public byte[] ContentByteArray { get; set; }

        public HttpRequestMessage RequestMessage { get; set; }

        public HttpResponseMessage ResponseMessage { get; set; }

        public Exception ErrorException { get; set; }
    }

    public class ApiHttpResponse<T> : ApiHttpResponse, IApiHttpResponse<T>
    {
        public T Data { get; set; }
    }
}
