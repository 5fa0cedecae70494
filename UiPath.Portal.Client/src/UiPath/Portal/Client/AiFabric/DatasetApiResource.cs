/*
 * Wraps the dataset endpoints of the ai-trainer service: reading one dataset, checking whether one
 * exists, listing a project's datasets, and creating or updating one. Each method builds a request
 * from the base resource path and sends it through the shared context with this resource's circuit
 * breaker partition level. When the response is not successful, every method except
 * EnsureDatasetAsync throws ApiRequestException with one of the fixed failure messages. Read
 * methods unwrap the Data of the response envelope, while create and update return the whole
 * envelope.
 */
using System.Net;
using System.Threading.Tasks;
using TaskMining.Portal.Client.CircuitBreaker;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.Extensions;

namespace UiPath.Portal.Client.AiFabric
{
    public class DatasetApiResource : AifApiResource, IDatasetApiResource
    {
        private const string FailMessageGet = "Failed to get dataset.";
        private const string FailMessageGetAll = "Failed to get datasets.";
        private const string FailMessageCreate = "Failed to create dataset.";
        private const string FailMessageUpdate = "Failed to update dataset.";

        /// <summary>
        /// Binds the resource to the ai-trainer service and the datasets path; the partition level
        /// given here is passed with every call this class makes.
        /// </summary>
        public DatasetApiResource(ApiClientContext<AifEndpoints> context, CircuitBreakerPartitionLevel circuitBreakerPartitionLevel)
            : base(context, "ai-trainer", "datasets", circuitBreakerPartitionLevel)
        {
        }

        public async Task<Dataset> GetAsync(string datasetId, string projectId)
        {
            // The doubled braces are escapes in the interpolated string, so the path keeps a
            // literal {datasetId} placeholder that AddUriSegment then fills.
            var request = CreateRequest($"{ResourcePath}/{{datasetId}}")
                .AddUriSegment("datasetId", datasetId)
                .AddQueryParameter("projectId", projectId);

            var response = await Context
                .ExecuteAsync<DatasetResponse>(request, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(FailMessageGet));
            }

            // Unwraps the envelope so callers get the Dataset itself rather than the response code
            // and message.
            return response.Data.Data;
        }

        /// <summary>
        /// Sends the same request as GetAsync but reports the outcome as a status code instead of
        /// throwing, so callers can test whether the dataset exists.
        /// </summary>
        public async Task<HttpStatusCode> EnsureDatasetAsync(string datasetId, string projectId)
        {
            var request = CreateRequest($"{ResourcePath}/{{datasetId}}")
                .AddUriSegment("datasetId", datasetId)
                .AddQueryParameter("projectId", projectId);

            var response = await Context
                .ExecuteAsync<DatasetResponse>(request, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (response.IsSuccessful)
            {
                // A successful response with no dataset in the envelope is reported as NotFound;
                // for example, a 200 whose data is null yields NotFound.
                return response.Data.Data != null ? HttpStatusCode.OK : HttpStatusCode.NotFound;
            }

            // Failed responses pass their own status code through unchanged, such as 404 or 500.
            return response.StatusCode;
        }

        public async Task<EntityCollection<Dataset>> ListAsync(string projectId)
        {
            // Only the first page of at most 100 datasets is requested, newest first by creation
            // time; no later pages are fetched.
            var request = CreateRequest()
                .AddQueryParameter("pageSize", "100")
                .AddQueryParameter("sortBy", "createdOn")
                .AddQueryParameter("sortOrder", "DESC")
                .AddQueryParameter("projectId", projectId);

            var response = await Context
                .ExecuteAsync<DatasetCollectionResponse>(request, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(FailMessageGetAll));
            }

            return response.Data.Data;
        }

        public async Task<DatasetResponse> CreateAsync(string name, string description, string projectId)
        {
            // Guid.Parse throws before any request is sent when projectId is not a valid GUID.
            var dataset = new Dataset
            {
                Name = name,
                Description = description,
                ProjectId = System.Guid.Parse(projectId)
            };

            // The project id is sent both as a query parameter and inside the JSON body.
            var request = CreateRequest(System.Net.Http.HttpMethod.Post)
                .AddQueryParameter("projectId", projectId)
                .UseJsonBody(dataset);

            var response = await Context
                .ExecuteAsync<DatasetResponse>(request, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(FailMessageCreate));
            }

            // Returns the full envelope, including the response code and message, not only the
            // created dataset.
            return response.Data;
        }

        /// <summary>
        /// Builds the same body as CreateAsync but sends it with PUT; the dataset to change is
        /// identified only by the Id inside the body.
        /// </summary>
        public async Task<DatasetResponse> UpdateAsync(string id, string name, string description, string projectId)
        {
            var dataset = new Dataset
            {
                Name = name,
                Description = description,
                ProjectId = System.Guid.Parse(projectId)
            };

            // sometime update is done using id, sometimes using info object, AIF team preffers info object id
            if (System.Guid.TryParse(id, out var parsedId))
            {
                // When id is not a GUID, Id stays Guid.Empty, and because Dataset ignores default
                // values for Id, the body then carries no Id at all.
                dataset.Id = parsedId;
            }

            var request = CreateRequest(System.Net.Http.HttpMethod.Put)
                .AddQueryParameter("projectId", projectId)
                .UseJsonBody(dataset);

            var response = await Context
                .ExecuteAsync<DatasetResponse>(request, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(FailMessageUpdate));
            }

            return response.Data;
        }
    }
}
