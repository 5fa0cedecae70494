/*
 * Shared setup for API clients. Derived constructors create an optional proxy handler, then an
 * HTTP client that carries the bearer token and a base URI whose placeholders are filled from the
 * authority.
 */
#region

using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using UiPath.Portal.Client.Extensions;
using TaskMining.Portal.Client.CircuitBreaker;

#endregion

namespace UiPath.Portal.Client.Core
{
    public abstract class ApiClient<TEndpoints>
    {
        public ApiClientContext<TEndpoints> Context { get; protected set; }

        protected ApiHttpClient CreateHttpClient(PortalAuthority authority, string baseUriTemplate, HttpMessageHandler handler)
        {
            // A handler supplied on the authority wins over the proxy handler; with neither, the
            // client uses its default handler.
            var httpHandler = authority.HttpHandler ?? handler;
            var httpClient = httpHandler != null ? new ApiHttpClient(httpHandler) : new ApiHttpClient();

            if (authority.AuthToken != null)
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authority.AuthToken);
            }

            httpClient.BaseUri = ResolveBaseUri(baseUriTemplate, authority);

            return httpClient;
        }

        protected HttpMessageHandler CreateProxyHandler(IWebProxy proxy)
        {
            if (proxy == null) return null;

            // The proxy handler sends through the given proxy, sends no default credentials, and
            // follows redirects.
            return new HttpClientHandler
            {
                Proxy = proxy,
                PreAuthenticate = true,
                UseDefaultCredentials = false,
                UseProxy = true,
                AllowAutoRedirect = true
            };
        }

        protected string ResolveBaseUri(string baseUri, PortalAuthority authority)
        {
            var result = baseUri;

            if (authority.IsOrganizationLevel)
            {
                result = result.Replace("{organization}", authority.Organization);
            }

            if (authority.IsTenantLevel)
            {
                result = result.Replace("{tenant}", authority.Tenant);
            }

            return result;
        }
    }
}
