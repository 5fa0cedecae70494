/*
 * Wires the discovery resource to its own HTTP client. The constructor checks its arguments,
 * builds a proxy-aware HttpClient on the endpoints' base URI and an empty circuit-breaker policy
 * map, packs them into one context and hands that context to DiscoveryApiResource. The two
 * interfaces expose only that resource and its four lookups.
 */
namespace TaskMining.Portal.Client.Discovery
{
    using System;
    using System.Collections.Concurrent;
    using System.Net.Http;
    using System.Threading.Tasks;
    using global::TaskMining.Portal.Client.CircuitBreaker;
    using global::TaskMining.Portal.Client.Core.Http;
    using global::TaskMining.Portal.Client.Discovery.Models;
    using UiPath.Portal.Client.Core;
    using UiPath.Portal.Client.Extensions;

    /// <summary>
    /// Provides a client which implements methods to access the Service Discovery.
    /// </summary>
    public class DiscoveryClient : ApiClient<DiscoveryEndpoints>, IDiscoveryClient
    {
        /// <summary>
        /// Throws ArgumentNullException for a null authority or endpoints before any handler or
        /// client is created.
        /// </summary>
        public DiscoveryClient(PortalAuthority authority, DiscoveryEndpoints endpoints)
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
            // Starts empty and belongs to this client alone, so breaker state is never shared with
            // other client instances.
            var circuitBreakerPolicies = new ConcurrentDictionary<CircuitBreakerPartition, Polly.CircuitBreaker.AsyncCircuitBreakerPolicy>();

            this.Context = new ApiClientContext<DiscoveryEndpoints>()
            {
                Authority = authority,
                Endpoints = endpoints,
                HttpClient = httpClient,
                CircuitBreakerPolicies = circuitBreakerPolicies,
            };

            // Must come after the context is assigned, or the resource would capture a null
            // context.
            this.Discovery = new DiscoveryApiResource(this.Context);
        }

        public IDiscoveryApiResource Discovery { get; }
    }

    public interface IDiscoveryApiResource
    {
        Task<DiscoveryResult> GetServiceDiscoveryAsync();

        Task<DiscoveryOrganization> GetOrganizationAsync();

        Task<DiscoveryOrganizationInfo> GetOrganizationInfoAsync(string url);

        Task<DiscoveryTenantInfo> GetTenantInfoAsync(string url);
    }

    public interface IDiscoveryClient
    {
        IDiscoveryApiResource Discovery { get; }
    }
}
