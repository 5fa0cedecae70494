/*
 * Entry point for the task mining API. It validates its arguments, builds one HTTP client from the
 * authority, the endpoints' base URI and a proxy-aware handler, and shares that client through a
 * single ApiClientContext. The context also holds an initially empty set of circuit-breaker
 * policies. Four resources are then created on that context, each with its own resource path and
 * circuit-breaker partition level.
 */
using System;
using System.Collections.Concurrent;

using Polly.CircuitBreaker;

using TaskMining.Portal.Client.CircuitBreaker;
using TaskMining.Portal.Client.TaskMining.Models.Dataset;

using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.Extensions;

namespace UiPath.Portal.Client.TaskMining
{
    public class TaskMiningClient : ApiClient<TaskMiningEndpoints>, ITaskMiningClient
    {
        public TaskMiningClient(PortalAuthority authority, TaskMiningEndpoints endpoints)
        {
            if (authority == null)
            {
                throw new ArgumentNullException(nameof(authority));
            }

            if (endpoints == null)
            {
                throw new ArgumentNullException(nameof(endpoints));
            }

            var httpMessageHandler = this.CreateProxyHandler(authority.Proxy);

            var client = CreateHttpClient(authority, endpoints.BaseUri, httpMessageHandler);
            // Keyed by partition and shared by all four resources through the context; starts
            // empty.
            var policies = new ConcurrentDictionary<CircuitBreakerPartition, AsyncCircuitBreakerPolicy>();

            // Has to be assigned before the resources are created, because each one is handed this
            // context.
            this.Context = new ApiClientContext<TaskMiningEndpoints>
            {
                Authority = authority,
                Endpoints = endpoints,
                HttpClient = client,
                CircuitBreakerPolicies = policies
            };

            this.Projects = new TaskMiningProjectResource("console/v2/api/admin/projects", Context, CircuitBreakerPartitionLevel.Project);
            this.Studies = new TaskMiningStudyResource("console/v2/api/admin/study", Context, CircuitBreakerPartitionLevel.Study);
            // The {projectId} placeholder stays in the path and is filled per request via
            // AddUriSegment.
            this.OnDemandRequests = new TaskMiningOnDemandRequestResource("console/v2/api/admin/p/{projectId}/uploading", Context, CircuitBreakerPartitionLevel.OnDemand);
            this.Metadata = new TaskMiningMetadataResource("storage/metadata", Context, CircuitBreakerPartitionLevel.Metadata);
        }

        public ITaskMiningProjectResource Projects { get; set; }
        public ITaskMiningStudyResource Studies { get; set; }
        public ITaskMiningOnDemandRequestResource OnDemandRequests { get; set; }
        public ITaskMiningMetadataResource Metadata { get; set; }
    }
}
