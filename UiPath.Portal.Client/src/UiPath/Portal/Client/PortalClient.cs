/*
 * Assembles a portal client. It rejects null arguments, then creates a proxy-aware handler and an
 * HTTP client rooted at the endpoints' base URI. It also creates an empty circuit breaker policy
 * map and one context holding all of these. Unlike AutomationHubClient, it also stores the handler
 * on the context.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using TaskMining.Portal.Client.CircuitBreaker;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.Extensions;

namespace UiPath.Portal.Client
{
    public class PortalClient : ApiClient<PortalEndpoints>, IPortalClient
    {
        public PortalClient(PortalAuthority authority, PortalEndpoints endpoints)
        {
            if (authority == null)
            {
                throw new ArgumentNullException(nameof(authority));
            }

            if (endpoints == null)
            {
                throw new ArgumentNullException(nameof(endpoints));
            }

            HttpMessageHandler httpClientHandler = CreateProxyHandler(authority.Proxy);
            ApiHttpClient httpClient = CreateHttpClient(authority, endpoints.BaseUri, httpClientHandler);
            // Starts empty, keyed by CircuitBreakerPartition and shared through Context by both
            // resources.
            var circuitBreakerPolicies = new ConcurrentDictionary<CircuitBreakerPartition, Polly.CircuitBreaker.AsyncCircuitBreakerPolicy>();

            this.Context = new ApiClientContext<PortalEndpoints>()
            {
                Authority = authority,
                Endpoints = endpoints,
                HttpClient = httpClient,
                CircuitBreakerPolicies = circuitBreakerPolicies,
                HttpClientHandler = httpClientHandler
            };

            // The user organization resource uses the User partition level while tenants use
            // Tenant. Both need Context assigned first.
            UserOrganization = new UserOrganizationApiResource(Context, CircuitBreakerPartitionLevel.User);
            Tenants = new TenantApiResource(Context, CircuitBreakerPartitionLevel.Tenant);
        }

        public ITenantApiResource Tenants { get; }

        public IUserOrganizationApiResource UserOrganization { get; }
    }
}
