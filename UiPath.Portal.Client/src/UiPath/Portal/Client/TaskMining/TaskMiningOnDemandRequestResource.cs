/*
 * Fetches the on-demand upload requests for a project under the OnDemand circuit-breaker
 * partition. A 404 yields null instead of an exception; any other failure throws
 * ApiRequestException.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.TaskMining.Models;
using UiPath.Portal.Client.Extensions;
using TaskMining.Portal.Client.CircuitBreaker;
using TaskMining.Portal.Client.Core.Http;

namespace UiPath.Portal.Client.TaskMining
{
    internal class TaskMiningOnDemandRequestResource
        : ApiResource<TaskMiningEndpoints>, ITaskMiningOnDemandRequestResource
    {
        private const string FailMessageUpload = "Failed to upload ondemand requests.";
        public TaskMiningOnDemandRequestResource(
            string resourcePath,
            ApiClientContext context,
            CircuitBreakerPartitionLevel circuitBreakerPartitionLevel)
            : base(resourcePath, context, circuitBreakerPartitionLevel)
        {
        }

        public async Task<IReadOnlyCollection<OnDemandRequest>> GetUploadRequests(Guid projectId)
        {
            // ResourcePath already contains {projectId}, which AddUriSegment fills, giving
            // console/v2/api/admin/p/{projectId}/uploading/requests.
            var request = CreateRequest(ResourcePath + "/requests", HttpMethod.Get)
                .AddUriSegment("projectId", projectId.ToString())
                .UseContent(new NullContent());

            var response =
                await Context
                    .ExecuteAsync<IReadOnlyCollection<OnDemandRequest>>(request, CircuitBreakerPartitionLevel).ConfigureAwait(false);

            // A 404 returns null, not an empty collection, so callers must check for it. A send
            // failure reports ExpectationFailed and falls through to the throw.
            if (!response.IsSuccessful && response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(FailMessageUpload));
            }

            // Data can still be null on success when the body is the JSON literal null.
            return response.Data;
        }
    }
}
