/*
 * Reads an organization's tenants and tenant services through the template
 * "api/organization/{organizationId}". Both calls put the organization id into the path and again
 * as an escaped organizationGuid query value. Each runs through the shared context with this
 * resource's partition level. On success each returns the deserialized body directly, with no
 * envelope to unwrap. On failure each throws ApiRequestException with a fixed message.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using TaskMining.Portal.Client.CircuitBreaker;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.Models;

namespace UiPath.Portal.Client
{
    public class TenantApiResource : OrganizationApiResourceBase, ITenantApiResource
    {
        /// <summary>
        /// Fixed failure texts, used because these responses carry no server message field to
        /// report.
        /// </summary>
        private const string FailMessageGet = "Failed to get tenants.";
        private const string FailMessageGetServices = "Failed to get tenant services.";

        public TenantApiResource(ApiClientContext context, CircuitBreakerPartitionLevel circuitBreakerPartitionLevel)
            : base(
                "api/organization/{organizationId}",
                context,
                circuitBreakerPartitionLevel)
        {
        }

        /// <summary>
        /// For example, organizationId "abc" produces api/organization/abc?organizationGuid=abc.
        /// </summary>
        public async Task<List<Tenant>> ListAsync(string organizationId)
        {
            IHttpRequestMessageBuilder request =
                CreateRequest(HttpMethod.Get)
                    .AddUriSegment("organizationId", organizationId)
                    .AddQueryParameter("organizationGuid", organizationId, escape: true);

            var response = await Context
                .ExecuteAsync<List<Tenant>>(request, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(FailMessageGet));
            }

            return response.Data;
        }

        /// <summary>
        /// Appends /tenantservices to the template and sends organizationName, escaped, as
        /// accountName. For example, id "abc" and name "acme" produce
        /// api/organization/abc/tenantservices?accountName=acme&amp;organizationGuid=abc.
        /// </summary>
        public async Task<TenantServiceResponse> AvailableServicesAsync(string organizationId, string organizationName)
        {
            IHttpRequestMessageBuilder request =
                CreateRequest($"{ResourcePath}/tenantservices", HttpMethod.Get)
                    .AddUriSegment("organizationId", organizationId)
                    .AddQueryParameter("accountName", organizationName, escape: true)
                    .AddQueryParameter("organizationGuid", organizationId, escape: true);

            var response = await Context
                .ExecuteAsync<TenantServiceResponse>(request, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(FailMessageGetServices));
            }

            return response.Data;
        }
    }
}
