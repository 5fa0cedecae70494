/*
 * Assembles an automation hub client. It rejects null arguments, then creates a proxy-aware
 * handler and an HTTP client rooted at the endpoints' base URI. It also creates an empty circuit
 * breaker policy map and one context holding all of these. The two resource objects receive that
 * context, and both are created with the Tenant partition level.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using TaskMining.Portal.Client.CircuitBreaker;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.Extensions;

namespace TaskMining.Portal.Client.AutomationHub
{
    public class AutomationHubClient : ApiClient<AutomationHubEndpoints>, IAutomationHubClient
    {
        public AutomationHubClient(PortalAuthority authority, AutomationHubEndpoints endpoints)
        {
            if (authority == null)
            {
                throw new ArgumentNullException(nameof(authority));
            }

            if (endpoints == null)
            {
                throw new ArgumentNullException(nameof(endpoints));
            }

            // The handler built from the authority's proxy settings is passed into the HTTP
            // client, so every request from this client goes through it.
            HttpMessageHandler httpClientHandler = CreateProxyHandler(authority.Proxy);
            ApiHttpClient httpClient = CreateHttpClient(authority, endpoints.BaseUri, httpClientHandler);
            // Starts empty; policies keyed by CircuitBreakerPartition are stored here and shared
            // through the context by both resources.
            var circuitBreakerPolicies = new ConcurrentDictionary<CircuitBreakerPartition, Polly.CircuitBreaker.AsyncCircuitBreakerPolicy>();

            // Unlike PortalClient, this context does not set HttpClientHandler.
            this.Context = new ApiClientContext<AutomationHubEndpoints>()
            {
                Authority = authority,
                Endpoints = endpoints,
                HttpClient = httpClient,
                CircuitBreakerPolicies = circuitBreakerPolicies
            };

            // Context must already be assigned here, because each resource receives it at
            // construction.
            AutomationHub = new AutomationHubApiResource(Context, CircuitBreakerPartitionLevel.Tenant);
            Documents = new AhDocumentsApiResource(Context, CircuitBreakerPartitionLevel.Tenant);
        }

        public IAutomationHubApiResource AutomationHub { get; }

        public IAhDocumentsApiResource Documents { get; }
    }
}
