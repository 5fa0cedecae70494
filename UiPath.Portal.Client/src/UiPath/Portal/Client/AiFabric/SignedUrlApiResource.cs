/*
 * Asks the ai-helper service for signed URLs. A single URL comes from a GET with query parameters,
 * while a batch for several blobs is one POST with a JSON body. Both forms turn the request's
 * method into the text GET or PUT, resolve blob paths under the dataset root, ask for octet-stream
 * content and encoded URLs, and throw ApiRequestException when the call fails.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using TaskMining.Portal.Client.CircuitBreaker;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.Extensions;

namespace UiPath.Portal.Client.AiFabric
{
    /// <summary>
    /// Encapsulates API for creating the signed url that can be used to download or upload a blob with the given name.
    /// </summary>
    public class SignedUrlApiResource : AifApiResource, ISignedUrlApiResource
    {
        private const string FailMessageGet = "Failed to get signed url.";
        private const string FailMessageGetBatch = "Failed to get signed url batch.";

        /// <summary>
        /// Only Get and Put are mapped; looking up any other method value throws
        /// KeyNotFoundException before a request is built.
        /// </summary>
        private static readonly Dictionary<SignedUrlMethod, string> SignedUrlMethodMap = new Dictionary<SignedUrlMethod, string>
        {
            { SignedUrlMethod.Get, "GET" },
            { SignedUrlMethod.Put, "PUT" },
        };

        public SignedUrlApiResource(ApiClientContext<AifEndpoints> context, CircuitBreakerPartitionLevel circuitBreakerPartitionLevel)
            : base(context, "ai-helper", "signedURL", circuitBreakerPartitionLevel)
        {
        }

        public async Task<SignedUrlResponse> GetSignedUrlAsync(SignedUrlRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var method = SignedUrlMethodMap[request.Method];

            // The single form sends everything as query parameters on the base signedURL path,
            // with the blob path already resolved to projectId/datasetId/path.
            var requestBuilder = CreateRequest(HttpMethod.Get)
                .AddQueryParameter("contentType", "application/octet-stream")
                .AddQueryParameter("blobName", request.ResolvedBlobPath)
                .AddQueryParameter("signingMethod", method)
                .AddQueryParameter("encodedUrl", "true");

            var response = await Context
                .ExecuteAsync<SignedUrlResponse>(requestBuilder, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(FailMessageGet));
            }

            return response.Data;
        }

        public async Task<BatchSignedUrlResponse> GetSignedUrlBatchAsync(BatchSignedUrlRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var method = SignedUrlMethodMap[request.Method];

            // The batch form posts to signedURL/batch with the resolved paths in blobNames; a null
            // path list sends an empty array.
            var requestBuilder = CreateRequest($"{ResourcePath}/batch", HttpMethod.Post)
            .UseJsonBody(new
            {
                contentType = "application/octet-stream",
                signingMethod = method,
                blobNames = request.GetResolvedBlobPaths(),
                encodedUrl = true
            });

            var response = await Context
                .ExecuteAsync<BatchSignedUrlResponse>(requestBuilder, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(FailMessageGetBatch));
            }

            return response.Data;
        }
    }
}
