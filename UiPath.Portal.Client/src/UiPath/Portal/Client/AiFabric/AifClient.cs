/*
 * Assembles the AI Fabric client. It checks its inputs, builds one HTTP client and one empty
 * circuit-breaker map, wraps them in a shared context, and hands that context to four API
 * resources. Every resource sends through the same client and map but with its own partition
 * level, so failures are counted separately per project, dataset, dataset file or URL.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using TaskMining.Portal.Client.CircuitBreaker;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.Extensions;
using Polly.CircuitBreaker;

namespace UiPath.Portal.Client.AiFabric
{
    public class AifClient : ApiClient<AifEndpoints>, IAifClient
    {
        public AifClient(PortalAuthority authority, AifEndpoints endpoints)
        {
            if (authority == null) throw new ArgumentNullException(nameof(authority));
            if (endpoints == null) throw new ArgumentNullException(nameof(endpoints));

            // Null when the authority has no proxy; CreateHttpClient prefers authority.HttpHandler
            // over this handler when both exist.
            var httpMessageHandler = CreateProxyHandler(authority.Proxy);
            var httpClient = CreateHttpClient(authority, endpoints.BaseUri, httpMessageHandler);
            // Starts empty; ExecuteAsync adds a breaker the first time each level and partition
            // value is seen.
            var circuitBreakerPolicies = new ConcurrentDictionary<CircuitBreakerPartition, AsyncCircuitBreakerPolicy>();

            Context = new ApiClientContext<AifEndpoints>
            {
                Authority = authority,
                Endpoints = endpoints,
                HttpClient = httpClient,
                CircuitBreakerPolicies = circuitBreakerPolicies
            };

            Projects = new ProjectApiResource(Context, CircuitBreakerPartitionLevel.Project);
            Datasets = new DatasetApiResource(Context, CircuitBreakerPartitionLevel.Dataset);
            DatasetFiles = new DatasetFilesApiResource(Context, CircuitBreakerPartitionLevel.DatasetFile);
            SignedUrl = new SignedUrlApiResource(Context, CircuitBreakerPartitionLevel.Url);
        }
        
        public void UpdateApiToken(string apiToken)
        {
            // Replaces the header on the shared client, so the new token applies to later requests
            // from all four resources.
            Context.HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);
        }

        public IProjectApiResource Projects { get; }
        public IDatasetApiResource Datasets { get; }
        public IDatasetFilesApiResource DatasetFiles { get; }
        public ISignedUrlApiResource SignedUrl { get; }
    }
}
