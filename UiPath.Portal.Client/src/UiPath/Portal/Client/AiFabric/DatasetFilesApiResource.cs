/*
 * Lists the files stored under a dataset and moves file bytes to and from signed URLs. Listing
 * goes through the ai-trainer datasets/listDataset path with the shared context client and returns
 * one page per call, with an optional page token. Upload and download send their requests straight
 * to the signed URL instead. When a response is not successful, each method throws
 * ApiRequestException.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using TaskMining.Portal.Client.CircuitBreaker;
using TaskMining.Portal.Client.Core.Http;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.Extensions;

namespace UiPath.Portal.Client.AiFabric
{
    public class DatasetFilesApiResource : AifApiResource, IDatasetFilesApiResource
    {
        private const string FailMessageGet = "Failed to get dataset files from {0}.";
        private const string FailMessageDownload = "Failed to download file.";
        private const string FailMessageUpload = "Failed to upload file.";

        public DatasetFilesApiResource(ApiClientContext<AifEndpoints> context, CircuitBreakerPartitionLevel circuitBreakerPartitionLevel)
            : base(context, "ai-trainer", "datasets/listDataset", circuitBreakerPartitionLevel)
        {
            // A separate client is created once for this resource and reused for every upload and
            // download to signed URLs, instead of the service client.
            ThirdPartyApiClient = Context.CreateCleanHttpClient();
        }

        public ApiHttpClient ThirdPartyApiClient { get; }

        public async Task<DatasetFilesResponse> ListFilesAsync(Dataset dataset, string subPath = "", int pageSize = 1000, string pageToken = null)
        {
            if (dataset == null)
            {
                throw new ArgumentNullException(nameof(dataset));
            }

            // The directory is the project id, the dataset id and the sub path joined by slashes;
            // with the default empty sub path it ends in a slash, as in p/d/.
            string directoryName = $"{dataset.ProjectId}/{dataset.Id}/{subPath}";

            // The directory name is added without escaping, so its slashes reach the server as
            // written.
            var request = CreateRequest()
                .AddQueryParameter("directoryName", directoryName, escape: false)
                .AddQueryParameter("projectId", dataset.ProjectId.ToString())
                .AddQueryParameter("pageSize", pageSize.ToString());

            // The pageToken parameter is added only when a token is given, so a call without one
            // sends no pageToken at all.
            if (pageToken != null)
            {
                request = request.AddQueryParameter("pageToken", pageToken);
            }

            var response = await Context
                .ExecuteAsync<DatasetFilesResponse>(request, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(string.Format(FailMessageGet, directoryName)));
            }

            return response.Data;
        }

        /// <summary>
        /// PUTs the bytes as application/octet-stream with the BlockBlob blob type header to the
        /// signed URL, through the separate client.
        /// </summary>
        public async Task UploadAsync(SignedUrl url, byte[] data)
        {
            var content = new ByteArrayContent(data)
            {
                Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") }
            };

            var request = CreateRequest(url.Url, HttpMethod.Put);
            request
                .AddHeader("x-ms-blob-type", "BlockBlob")
                .UseContent(content);

            var response = await Context.ExecuteAsync(request, CircuitBreakerPartitionLevel, client: ThirdPartyApiClient);
            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(FailMessageUpload));
            }
        }

        public async Task<byte[]> DownloadAsync(SignedUrl url)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                var request = CreateRequest(url.Url, HttpMethod.Get);
                request.UseContent(new NullContent("application/octet-stream"));

                var response = await Context.ExecuteAsync(request, CircuitBreakerPartitionLevel, true, client: ThirdPartyApiClient);
                if (!response.IsSuccessful)
                {
                    throw new ApiRequestException(response, FormatExceptionMessage(FailMessageDownload));
                }

                // The raw response bytes are returned as they are; nothing is deserialized.
                return response.ContentByteArray;
            }
        }
    }
}
