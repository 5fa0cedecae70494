/*
 * Builds a dedicated HttpClient, proxy handler and circuit-breaker policy map for the Identity
 * service, bundles them into a context and exposes a settings resource built on that context.
 */
namespace TaskMining.Portal.Client.Identity
{
    using System;
    using System.Collections.Concurrent;
    using System.Net.Http;
    using global::TaskMining.Portal.Client.CircuitBreaker;
    using UiPath.Portal.Client.Core;

    /// <summary>
    /// Provides a client which implements methods to access Identity.
    /// </summary>
    public class IdentityClient : ApiClient<IdentityEndpoints>, IIdentityClient
    {
        /// <summary>
        /// Null authority or endpoints throw ArgumentNullException before any network object is
        /// created.
        /// </summary>
        public IdentityClient(PortalAuthority authority, IdentityEndpoints endpoints)
        {
            if (authority == null)
            {
                throw new ArgumentNullException(nameof(authority));
            }

            if (endpoints == null)
            {
                throw new ArgumentNullException(nameof(endpoints));
            }

            var proxyHandler = this.CreateProxyHandler(authority.Proxy);
            var httpClient = this.CreateHttpClient(authority, endpoints.BaseUri, proxyHandler);
            // A fresh map for each client, so breaker state is not shared with other clients.
            var circuitBreakerPolicies = new ConcurrentDictionary<CircuitBreakerPartition, Polly.CircuitBreaker.AsyncCircuitBreakerPolicy>();

            this.Context = new ApiClientContext<IdentityEndpoints>()
            {
                Authority = authority,
                Endpoints = endpoints,
                HttpClient = httpClient,
                CircuitBreakerPolicies = circuitBreakerPolicies,
            };

            // Created last because it captures this.Context, which must already be set.
            this.Settings = new IdentitySettingsApiResource(this.Context);
        }

        public IIdentitySettingsApiResource Settings { get; }
    }
}
