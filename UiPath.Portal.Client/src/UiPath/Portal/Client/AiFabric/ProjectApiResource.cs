/*
 * Wraps the projects endpoints of the ai-pkgmanager service: fetching one project, listing
 * projects, and create and update calls that send Dataset bodies to the same projects path. Each
 * call goes through the shared context with this resource's partition level and throws
 * ApiRequestException with a fixed message when the response is not successful. GetAsync reads the
 * body directly as a Project, whereas ListAsync unwraps the collection from a response envelope.
 */
using System.Net.Http;
using System.Threading.Tasks;
using TaskMining.Portal.Client.CircuitBreaker;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.Extensions;

namespace UiPath.Portal.Client.AiFabric
{
    public class ProjectApiResource : AifApiResource, IProjectApiResource
    {
        private const string FailMessageGet = "Failed to get project.";
        private const string FailMessageGetAll = "Failed to get projects.";
        private const string FailMessageCreate = "Failed to create dataset.";
        private const string FailMessageUpdate = "Failed to update dataset.";

        public ProjectApiResource(ApiClientContext<AifEndpoints> context, CircuitBreakerPartitionLevel circuitBreakerPartitionLevel)
            : base(context, "ai-pkgmanager", "projects", circuitBreakerPartitionLevel)
        {
        }

        public async Task<Project> GetAsync(string projectId)
        {
            // The doubled braces leave a literal {projectId} placeholder in the path, which
            // AddUriSegment then fills.
            var request = CreateRequest($"{ResourcePath}/{{projectId}}")
                .AddUriSegment("projectId", projectId);

            var response = await Context
                .ExecuteAsync<Project>(request, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(FailMessageGet));
            }

            return response.Data;
        }

        public async Task<EntityCollection<Project>> ListAsync()
        {
            // Fetches only the first page of at most 100 projects, newest first by creation time,
            // with no project filter.
            var request = CreateRequest()
                .AddQueryParameter("pageSize", "100")
                .AddQueryParameter("sortBy", "createdOn")
                .AddQueryParameter("sortOrder", "DESC");

            var response = await Context
                .ExecuteAsync<ProjectsCollectionResponse>(request, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(FailMessageGetAll));
            }

            return response.Data.Data;
        }

        /// <summary>
        /// Posts a Dataset body with the name, description and project id to the projects path and
        /// returns the whole response envelope typed as DatasetResponse.
        /// </summary>
        public async Task<DatasetResponse> CreateAsync(string name, string description, string projectId)
        {
            // Guid.Parse throws before any request is sent when projectId is not a valid GUID.
            var dataset = new Dataset
            {
                Name = name,
                Description = description,
                ProjectId = System.Guid.Parse(projectId)
            };

            // Unlike the dataset resource, no projectId query parameter is added here; the id
            // travels only in the body.
            var request = CreateRequest(HttpMethod.Post)
                .UseJsonBody(dataset);

            var response = await Context
                .ExecuteAsync<DatasetResponse>(request, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(FailMessageCreate));
            }

            return response.Data;
        }

        /// <summary>
        /// Sends the same body as CreateAsync with PUT; the target is identified only by the Id
        /// inside the body.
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
                // When id does not parse, Id stays Guid.Empty and the Dataset model's
                // default-value handling drops it from the JSON.
                dataset.Id = parsedId;
            }

            var request = CreateRequest(HttpMethod.Put)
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
