/*
 * Reads and stores dataset metadata for a study through the shared client context under the
 * Metadata partition. A read that gets a 404 returns null, meaning no metadata. Every other
 * failure, on either call, becomes an ApiRequestException with a formatted message.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using TaskMining.Portal.Client.CircuitBreaker;
using TaskMining.Portal.Client.Core.Http;
using TaskMining.Portal.Client.TaskMining.Models.Dataset;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.Extensions;

namespace UiPath.Portal.Client.TaskMining
{
    public class TaskMiningMetadataResource
        : ApiResource<TaskMiningEndpoints>, ITaskMiningMetadataResource
    {
        private const string FailMessageGet = "Failed to get task mining metadata.";
        private const string FailMessageSave = "Failed to update task mining metadata.";

        public TaskMiningMetadataResource(
            string resourcePath,
            ApiClientContext context,
            CircuitBreakerPartitionLevel circuitBreakerPartitionLevel)
            : base(resourcePath, context, circuitBreakerPartitionLevel)
        {
        }

        public async Task<DatasetMetadata> GetMetadata(Guid studyId)
        {
            // GET {ResourcePath}/{studyId}, for example storage/metadata/{studyId} with the path
            // TaskMiningClient passes in, sent with NullContent.
            var request = CreateRequest($"{ResourcePath}/{studyId}", HttpMethod.Get)
                    .UseContent(new NullContent());

            var response =
                await Context
                    .ExecuteAsync<DatasetMetadata>(request, CircuitBreakerPartitionLevel).ConfigureAwait(false);

            // Only a real 404 returns null. A send that never got a response reports
            // ExpectationFailed and so throws below.
            if (!response.IsSuccessful && response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(FailMessageGet));
            }

            return response.Data;
        }

        public async Task SaveMetadata(DatasetMetadata metadata)
        {
            if (metadata is null)
            {
                throw new ArgumentNullException(nameof(metadata));
            }
            // POST to {ResourcePath}/store with the metadata serialized as the JSON body. The
            // non-generic ExecuteAsync is used, so the reply body is read but not parsed.
            var request =
                CreateRequest(ResourcePath + "/store", HttpMethod.Post)
                    .UseJsonBody(metadata);

            var response =
                await Context
                    .ExecuteAsync(request, CircuitBreakerPartitionLevel).ConfigureAwait(false);

            // Any non-2xx status or send failure throws; success returns nothing.
            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(FailMessageSave));
            }
        }
    }
}
