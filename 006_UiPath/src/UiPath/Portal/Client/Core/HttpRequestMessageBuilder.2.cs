using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace UiPath.Portal.Client.Core
{
    public enum HttpRequestMessageValueKind
    {
        UriSegment,
        Query,
        Header
    }

    /// <summary>
    /// Builds an <see cref="HttpRequestMessage"/> based on input.
    /// </summary>
    public interface IHttpRequestMessageBuilder
    {
        /// <summary>
        /// Gets the string representing all captured parameters that should be added to the
        /// underlying <see cref="UriBuilder"/>. Useful for debugging.
        /// </summary>
        /// <remarks>
        /// Because of <see href="https://github.com/dotnet/runtime/issues/27588">dotnet/runtime issue</see>
        /// only one special query parameter sequence (%2F) is encoded for Azure Storage generated signed Url in this method.
        /// <see cref="ParametersString"/> is the build from a <see cref="ResolvedUri"/>.
        /// </remarks>
        string ParametersString { get; }
        /// <summary>
        /// Gets the string representing path and query.
        /// Only in this resolved path the above issue is resolved.
        /// </summary>
        string ResolvedUri { get; }
        IHttpRequestMessageBuilder AddParameter(HttpRequestMessageValue value);
        IHttpRequestMessageBuilder AddParameter(string name, string value, HttpRequestMessageValueKind kind);
        IHttpRequestMessageBuilder AddUriSegment(string name, string value);
        IHttpRequestMessageBuilder AddHeader(string name, string value);
        IHttpRequestMessageBuilder AddQueryParameter(string name, string value, bool escape = true);
        IHttpRequestMessageBuilder AddQueryParameters(string name, string[] values, bool escape = true);
        IHttpRequestMessageBuilder UseJsonBody<T>(T payload, JsonSerializerSettings settings = null);
        IHttpRequestMessageBuilder UseContent(HttpContent content);
        Task<string> GetParameterValue(string name);
        HttpRequestMessage Build();
    }
}
