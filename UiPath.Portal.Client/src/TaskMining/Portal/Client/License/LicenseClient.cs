/*
 * Builds one context for the License service, with its own proxy-aware HttpClient and
 * circuit-breaker policy map. It shares that context between a product-license resource and an
 * account-license resource, both at the Tenant partition level.
 */
namespace TaskMining.Portal.Client.License
{
    using System;
    using System.Collections.Concurrent;
    using System.Net.Http;
    using global::TaskMining.Portal.Client.CircuitBreaker;
    using UiPath.Portal.Client.Core;

    /// <summary>
    /// Provides a client which implements methods to access License.
    /// </summary>
    public class LicenseClient : ApiClient<LicenseEndpoints>, ILicenseClient
    {
        /// <summary>
        /// Null authority or endpoints throw ArgumentNullException before anything is built.
        /// </summary>
        public LicenseClient(PortalAuthority authority, LicenseEndpoints endpoints)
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
            var circuitBreakerPolicies = new ConcurrentDictionary<CircuitBreakerPartition, Polly.CircuitBreaker.AsyncCircuitBreakerPolicy>();

            this.Context = new ApiClientContext<LicenseEndpoints>()
            {
                Authority = authority,
                Endpoints = endpoints,
                HttpClient = httpClient,
                CircuitBreakerPolicies = circuitBreakerPolicies,
            };

            // Both resources receive the same context after it is assigned, so they share one
            // HttpClient and one policy map; creating them before the assignment would hand them a
            // null context.
            this.Licences = new ProductLicenseApiResource(this.Context, CircuitBreakerPartitionLevel.Tenant);
            this.AccountLicences = new AccountLicenseApiResource(this.Context, CircuitBreakerPartitionLevel.Tenant);
        }

        public ILicenseApiResource Licences { get; }

        public IAccountLicenseApiResource AccountLicences { get; }
    }
}
