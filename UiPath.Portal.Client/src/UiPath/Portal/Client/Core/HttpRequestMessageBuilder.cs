/*
 * Collects URI segments, query parameters, headers and a body for one request, then turns them
 * into an HttpRequestMessage. Build fills placeholders in the template, appends the query, records
 * the result as ResolvedUri and applies headers. ApiClientContext then calls GetParameterValue to
 * derive circuit-breaker keys, so Build must come first for the ResolvedUri fallback to be set. A
 * static constructor alters a framework header set once per process so that Content-Type can be
 * set on request headers.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

#endregion

namespace UiPath.Portal.Client.Core
{
    public class HttpRequestMessageBuilder : IHttpRequestMessageBuilder
    {
        /// <summary>
        /// Matches placeholders such as {projectId}; names with characters other than letters and
        /// digits are left untouched.
        /// </summary>
        private static readonly Regex UriSegmentRegex = new Regex("{([a-zA-Z0-9]+)}");

        /// <summary>
        /// Headers that need special handling; only Content-Type is listed.
        /// </summary>
        private static readonly IDictionary<string, Action<HttpRequestMessage, string, string>> HeadersMap =
            new Dictionary<string, Action<HttpRequestMessage, string, string>>
            {
                {"Content-Type", SetContentTypeHeader}
            };

        /// <summary>
        /// Default JSON body settings write property names in camelCase.
        /// </summary>
        private static readonly JsonSerializerSettings DefaultSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// Null until Build runs, then the path plus query string.
        /// </summary>
        private string _resolvedUri;
        private readonly string _uriTemplate;
        private readonly HttpMethod _method;
        private readonly ICollection<HttpRequestMessageValue> _parameters = new List<HttpRequestMessageValue>();
        private HttpContent _content = null;

        /// <summary>
        /// Debug view: each URI segment value prefixed with "/", then the query. Segments "p1" and
        /// "d2" with queries x=1 and y=2 give "/p1/d2?x=1&amp;y=2".
        /// </summary>
        public string ParametersString
        {
            get
            {
                var queryParameters = _parameters.Where(x => x.Kind == HttpRequestMessageValueKind.Query);
                var queryString = queryParameters.Any()
                    ? queryParameters.Select(x => x.Name + "=" + x.Value).Aggregate("?", (l, r) => l != "?" ? l + "&" + r : l + r)
                    : string.Empty;

                return _parameters.Where(x => x.Kind == HttpRequestMessageValueKind.UriSegment).Select(x => x.Value)
                    .Aggregate("", (l, r) => l + "/" + r) + queryString;
            }
        }

        public string ResolvedUri => _resolvedUri;
        static HttpRequestMessageBuilder()
        {
            OverrideHeadersValidation();
        }

        public HttpRequestMessageBuilder(string uriTemplate) : this(uriTemplate, HttpMethod.Get)
        {
        }

        public HttpRequestMessageBuilder(string uriTemplate, HttpMethod method)
        {
            _uriTemplate = uriTemplate;
            _method = method;
        }

        /// <summary>
        /// Parameters keep insertion order, which sets segment order in ParametersString and query
        /// order in the URI.
        /// </summary>
        public IHttpRequestMessageBuilder AddParameter(HttpRequestMessageValue value)
        {
            _parameters.Add(value);

            return this;
        }

        public IHttpRequestMessageBuilder AddParameter(string name, string value, HttpRequestMessageValueKind kind)
        {
            return AddParameter(new HttpRequestMessageValue(name, value, kind));
        }

        public IHttpRequestMessageBuilder AddUriSegment(string name, string value)
        {
            return AddParameter(name, value, HttpRequestMessageValueKind.UriSegment);
        }

        public IHttpRequestMessageBuilder AddHeader(string name, string value)
        {
            return AddParameter(name, value, HttpRequestMessageValueKind.Header);
        }

        /// <summary>
        /// Values are percent-encoded by default; pass escape false for values already encoded. A
        /// null value throws when escaping.
        /// </summary>
        public IHttpRequestMessageBuilder AddQueryParameter(string name, string value, bool escape = true)
        {
            var v = escape ? Uri.EscapeDataString(value) : value;

            return AddParameter(name, v, HttpRequestMessageValueKind.Query);
        }

        /// <summary>
        /// Adds one query entry per value under the same name, for example id=a&amp;id=b.
        /// </summary>
        public IHttpRequestMessageBuilder AddQueryParameters(string name, string[] values, bool escape = true)
        {
            foreach (var v in values)
            {
                AddQueryParameter(name, v, escape);
            }

            return this;
        }

        public IHttpRequestMessageBuilder UseJsonBody<T>(T payload, JsonSerializerSettings settings = null)
        {
            // Serialized with the given settings or the camelCase defaults, as UTF-8
            // application/json.
            var content = new StringContent(JsonConvert.SerializeObject(payload, settings ?? DefaultSettings),
                Encoding.UTF8, "application/json");

            return UseContent(content);
        }

        public IHttpRequestMessageBuilder UseFormBody(IDictionary<string, string> values)
        {
            var content = new FormUrlEncodedContent(values);
            return UseContent(content);
        }

        /// <summary>
        /// Replaces any earlier body; the last call wins.
        /// </summary>
        public IHttpRequestMessageBuilder UseContent(HttpContent content)
        {
            _content = content;

            return this;
        }

        public HttpRequestMessage Build()
        {
            // Duplicate segment names make ToDictionary throw, so each segment name may be added
            // only once.
            var uriSegmentParametersMap = _parameters.Where(x => x.Kind == HttpRequestMessageValueKind.UriSegment)
                .ToDictionary(x => x.Name, x => x.Value);

            var queryParameters = _parameters.Where(x => x.Kind == HttpRequestMessageValueKind.Query).ToList();
            var headerParameters = _parameters.Where(x => x.Kind == HttpRequestMessageValueKind.Header).ToList();

            // Example: template "projects/{projectId}/files" with projectId "42" becomes
            // "projects/42/files"; placeholders without a matching segment stay as written.
            var uri = UriSegmentRegex.Replace(_uriTemplate, match => ReplaceUriSegment(match, uriSegmentParametersMap));

            var query = queryParameters.Count > 0
                ? queryParameters.Select(x => x.Name + "=" + x.Value).Aggregate("?", (l, r) => l != "?" ? l + "&" + r : l + r)
                : string.Empty;

            // Stored so GetParameterValue and URL partitioning can use it after Build.
            _resolvedUri = uri + query;

            var httpRequestMessage = new HttpRequestMessage(_method, _resolvedUri)
            {
                Content = _content ?? new StringContent(string.Empty, Encoding.UTF8, "application/json")
            };

            SetHeaders(httpRequestMessage, headerParameters);

            return httpRequestMessage;
        }

        /// <summary>
        /// Looks for the name, then tenantId, then accountId. For each, it checks all added
        /// parameters of any kind, ignoring case, then the top-level keys of a JSON string body. If
        /// none is found it returns ResolvedUri, which is null before Build. Example: asking for
        /// "projectId" with only a tenantId parameter "t1" returns "t1".
        /// </summary>
        public async Task<string> GetParameterValue(string name)
        {
            // Distinct drops repeats, so asking for tenantId checks it only once before accountId.
            var parameterNames = new[] { name, "tenantId", "accountId" }.Distinct();


            foreach (var paramName in parameterNames)
            {
                if (_parameters.Any(x => string.Equals(x.Name, paramName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    return _parameters.FirstOrDefault(x => string.Equals(x.Name, paramName, StringComparison.InvariantCultureIgnoreCase))?.Value;
                }

                // The body is re-read and parsed for every candidate name, and the key match here
                // is case-sensitive. Form bodies are not inspected, since FormUrlEncodedContent is
                // not StringContent.
                if (_content is StringContent)
                {
                    var contentJson = ParseJsonObject(await _content.ReadAsStringAsync().ConfigureAwait(false));

                    if (contentJson != null && contentJson.ContainsKey(paramName))
                    {
                        return contentJson.GetValue(paramName).ToString();
                    }
                }
            }

            return _resolvedUri;
        }

        /// <summary>
        /// Returns null for malformed JSON or for JSON that is not an object, such as an array.
        /// </summary>
        private static JObject ParseJsonObject(string content)
        {
            try
            {
                return JToken.Parse(content) as JObject;
            }
            catch (JsonReaderException)
            {
                return null;
            }
        }

        /// <summary>
        /// Headers go onto the request headers, not the content headers; a repeated name adds
        /// another value.
        /// </summary>
        private static void SetHeaders(HttpRequestMessage httpRequestMessage,
            List<HttpRequestMessageValue> headerParameters)
        {
            foreach (var header in headerParameters)
            {
                if (HeadersMap.ContainsKey(header.Name))
                {
                    HeadersMap[header.Name](httpRequestMessage, header.Name, header.Value);
                }
                else
                {
                    httpRequestMessage.Headers.TryAddWithoutValidation(header.Name, header.Value);
                }
            }
        }

        private static string ReplaceUriSegment(Match match, IReadOnlyDictionary<string, string> uriSegmentParametersMap)
        {
            // Captures[0] is the whole match such as "{projectId}", so trimming the braces yields
            // the key.
            var key = (match.Captures.Count > 0 ? match.Captures[0].Value : match.Value).Trim('{', '}');

            if (!uriSegmentParametersMap.ContainsKey(key))
            {
                return match.Value;
            }

            return uriSegmentParametersMap[key];
        }

        private static void SetContentTypeHeader(HttpRequestMessage message, string name, string value)
        {
            message.Headers.TryAddWithoutValidation(name, value);
        }

        /// <summary>
        /// Looks up a private static header-name set on HttpRequestHeaders under either of two
        /// field names and removes Content-Type from it, so request-level TryAddWithoutValidation
        /// no longer refuses that name. If neither field exists, nothing changes. The set is
        /// static, so the change affects every request in the process.
        /// </summary>
        protected static void OverrideHeadersValidation()
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            var field = typeof(HttpRequestHeaders).GetField("invalidHeaders", flags) ??
                        typeof(HttpRequestHeaders).GetField("s_invalidHeaders", flags);
            if (field != null)
            {
                var invalidHeaders = (ISet<string>)field.GetValue(null);
                invalidHeaders.Remove("Content-Type");
            }
        }
    }

    /// <summary>
    /// Decides where Build places a parameter: template placeholder, query string, or request
    /// header.
    /// </summary>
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
        /// <summary>
        /// Each call rebuilds the message from the current parameters and overwrites ResolvedUri.
        /// </summary>
        HttpRequestMessage Build();
    }
}
