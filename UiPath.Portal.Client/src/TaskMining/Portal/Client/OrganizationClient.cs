/*
 * Builds a dedicated proxy-aware HttpClient and circuit-breaker policy map for the Organization
 * service. It bundles them with the authority and endpoints into one context and exposes a
 * tenant-details resource built on it.
 */
namespace TaskMining.Portal.Client
{
    using System;
    using System.Collections.Concurrent;
    using System.Net.Http;
    using global::TaskMining.Portal.Client.CircuitBreaker;
    using UiPath.Portal.Client.Core;
    using UiPath.Portal.Client.Extensions;

    /// <summary>
    /// Provides a client which implements methods to access Organization.
    /// </summary>
    public class OrganizationClient : ApiClient<OrganizationEndpoints>, IOrganizationClient
    {
        /// <summary>
        /// Null authority or endpoints throw ArgumentNullException before anything is created.
        /// </summary>
        public OrganizationClient(PortalAuthority authority, OrganizationEndpoints endpoints)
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
            // New for each client, so breaker state is never shared across client instances.
            var circuitBreakerPolicies = new ConcurrentDictionary<CircuitBreakerPartition, Polly.CircuitBreaker.AsyncCircuitBreakerPolicy>();

            this.Context = new ApiClientContext<OrganizationEndpoints>()
            {
                Authority = authority,
                Endpoints = endpoints,
                HttpClient = httpClient,
                CircuitBreakerPolicies = circuitBreakerPolicies,
            };

            // Must follow the context assignment because the resource captures this.Context when
            // it is constructed.
            this.Tenants = new OrganizationApiResource(this.Context);
        }

        public IOrganizationApiResource Tenants { get; }
    }
}
