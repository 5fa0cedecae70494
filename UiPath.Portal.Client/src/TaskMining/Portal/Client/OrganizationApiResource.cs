/*
 * Reads one tenant's details from the Organization service. It fills the account and tenant ids
 * into the path template and sends the GET under the Tenant circuit-breaker partition level.
 */
namespace TaskMining.Portal.Client
{
    using System.Net.Http;
    using System.Threading.Tasks;
    using global::TaskMining.Portal.Client.CircuitBreaker;
    using global::TaskMining.Portal.Client.Models;
    using UiPath.Portal.Client.Core;
    using UiPath.Portal.Client.Extensions;

    public class OrganizationApiResource : ApiResource<OrganizationEndpoints>, IOrganizationApiResource
    {
        /// <summary>
        /// Base text passed through FormatExceptionMessage for the thrown exception.
        /// </summary>
        private const string FailMessageGet = "Failed to get organization details.";

        public OrganizationApiResource(ApiClientContext context)
            : base("api/organization/{accountid}/tenants/{tenantid}", context, CircuitBreakerPartitionLevel.Tenant)
        {
        }

        /// <summary>
        /// For accountId A and tenantId T the path becomes api/organization/A/tenants/T; a failed
        /// call throws ApiRequestException, otherwise the deserialized details are returned.
        /// </summary>
        public async Task<OrganizationTenantDetails> GetTenantDetails(string accountId, string tenantId)
        {
            var request = this.CreateRequest(HttpMethod.Get)
                .AddUriSegment("accountid", accountId)
                .AddUriSegment("tenantid", tenantId);

            // Extract the response.
            var response = await this.Context.ExecuteAsync<OrganizationTenantDetails>(
                request,
                this.CircuitBreakerPartitionLevel).ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                // Something wrong reading the response.
                throw new ApiRequestException(response, this.FormatExceptionMessage(FailMessageGet));
            }

            return response.Data;
        }
    }
}
