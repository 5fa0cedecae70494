/*
 * Study operations against the study resource path, all under the Study circuit-breaker partition.
 * They cover looking up the study bound to an AIF dataset, requesting an upload start, obtaining a
 * study key and reporting upload status. Each method sends through the shared context and throws
 * ApiRequestException with its own message on failure. Only the dataset lookup maps a 404 to null
 * instead. The three POST methods reject a null payload before any request is built.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using TaskMining.Portal.Client.CircuitBreaker;
using UiPath.Portal.Client.TaskMining.Models;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.Extensions;
using TaskMining.Portal.Client.Core.Http;

namespace UiPath.Portal.Client.TaskMining
{
    public class TaskMiningStudyResource
        : ApiResource<TaskMiningEndpoints>, ITaskMiningStudyResource
    {
        private const string FailMessageGet = "Failed to get AIF dataset.";
        private const string FailMessageStartUpload = "Failed to start study upload.";
        private const string FailMessageStudyKey = "Failed to get study public key.";
        private const string FailMessageStudyUploadStatus = "Failed to get study upload status.";

        public TaskMiningStudyResource(
            string resourcePath,
            ApiClientContext context,
            CircuitBreakerPartitionLevel circuitBreakerPartitionLevel)
            : base(resourcePath, context, circuitBreakerPartitionLevel)
        {
        }

        public async Task<Study> GetForAifDatasetAsync(string aifDatasetId)
        {
            // Only null is rejected; an empty id still produces a request to
            // {ResourcePath}/for-dataset/ with nothing after the slash.
            if (aifDatasetId == null)
            {
                throw new ArgumentNullException(nameof(aifDatasetId));
            }

            var request = CreateRequest($"{ResourcePath}/for-dataset/{aifDatasetId}", HttpMethod.Get);

            var response =
                await Context
                    .ExecuteAsync<Study>(request, CircuitBreakerPartitionLevel).ConfigureAwait(false);

            // A 404 returns null. A send with no response reports ExpectationFailed and throws
            // instead.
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
        public async Task<UploadStartResponse> RequestUploadStartAsync(UploadStartPayload payload)
        {
            if (payload is null)
            {
                throw new ArgumentNullException(nameof(payload));
            }

            // POST {ResourcePath}/upload/start with the payload as JSON. The reply is parsed into
            // UploadStartResponse, which carries the study id and the public key bundle.
            var request =
                CreateRequest(ResourcePath + "/upload/start", HttpMethod.Post)
                    .UseJsonBody(payload);

            var response =
                await Context
                    .ExecuteAsync<UploadStartResponse>(request, CircuitBreakerPartitionLevel).ConfigureAwait(false);

            // Unlike the dataset lookup, a 404 here throws.
            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(FailMessageStartUpload));
            }

            return response.Data;
        }

        public async Task<StudyPublicKeyResponse> GetPublicKeyAsync(Guid studyId, StudyPublicKeyRequest payload)
        {
            if (payload is null)
            {
                throw new ArgumentNullException(nameof(payload));
            }

            // The study id goes into the path, POST {ResourcePath}/{studyId}/key, while the
            // encrypted key, version and salt length travel in the body.
            var request =
                CreateRequest($"{ResourcePath}/{studyId}/key", HttpMethod.Post)
                    .UseJsonBody(payload);

            var response =
                await Context
                    .ExecuteAsync<StudyPublicKeyResponse>(request, CircuitBreakerPartitionLevel).ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(FailMessageStudyKey));
            }

            return response.Data;
        }

        public async Task ReportUploadStatusAsync(UploadStatusPayload payload)
        {
            if (payload is null)
            {
                throw new ArgumentNullException(nameof(payload));
            }

            // Uses the non-generic ExecuteAsync, so only the status matters and the reply body is
            // read but not parsed.
            var request =
                CreateRequest(ResourcePath + "/upload/status", HttpMethod.Post)
                    .UseJsonBody(payload);

            var response =
                await Context
                    .ExecuteAsync(request, CircuitBreakerPartitionLevel).ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(FailMessageStudyUploadStatus));
            }
        }
    }
}
