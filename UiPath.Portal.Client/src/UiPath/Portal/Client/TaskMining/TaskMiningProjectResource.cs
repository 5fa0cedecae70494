/*
 * Lists task mining projects through the shared context under the Project circuit-breaker
 * partition.
 */
using System.Net.Http;
using System.Threading.Tasks;
using TaskMining.Portal.Client.CircuitBreaker;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.Extensions;
using UiPath.Portal.Client.TaskMining.Models;

namespace UiPath.Portal.Client.TaskMining
{
    public class TaskMiningProjectResource
        : ApiResource<TaskMiningEndpoints>, ITaskMiningProjectResource
    {
        public TaskMiningProjectResource(
            string resourcePath,
            ApiClientContext context,
            CircuitBreakerPartitionLevel circuitBreakerPartitionLevel)
            : base(resourcePath, context, circuitBreakerPartitionLevel)
        {
        }

        public async Task<EntitySet<Project>> ListAsync()
        {
            // $take asks the server for 100 projects. Only this one request is made, so no later
            // pages are fetched.
            var request = this.CreateRequest()
                .AddQueryParameter("$take", "100");

            var response =
                await this.Context
                    .ExecuteAsync<EntitySet<Project>>(request, this.CircuitBreakerPartitionLevel).ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                // A bare HttpRequestException; the status code and body from the response are not
                // attached to it.
                throw new HttpRequestException();
            }

            return response.Data;
        }
    }
}
