/*
 * Queries the License service for one service's product licenses and for its license status within
 * a tenant. Both methods fill the same five-placeholder path template and differ only in the last
 * segment. They send a GET through the shared context at the partition level given to the
 * constructor, and throw ApiRequestException on failure.
 */
namespace TaskMining.Portal.Client.License
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading.Tasks;
    using global::TaskMining.Portal.Client.CircuitBreaker;
    using global::TaskMining.Portal.Client.License.Models;
    using UiPath.Portal.Client.Core;
    using UiPath.Portal.Client.Extensions;

    public class ProductLicenseApiResource : ApiResource<LicenseEndpoints>, ILicenseApiResource
    {
        private const string FailMessageGet = "Failed to get product licenses.";
        /// <summary>
        /// Distinct messages let the thrown exception tell a product-list failure from a status
        /// failure.
        /// </summary>
        private const string FailMessageGetAttributes = "Failed to get product licenses attibutes.";

        /// <summary>
        /// Every placeholder must be filled by AddUriSegment before sending; the servicelicense and
        /// method slots take fixed words chosen by each method.
        /// </summary>
        public ProductLicenseApiResource(ApiClientContext<LicenseEndpoints> context, CircuitBreakerPartitionLevel circuitBreakerPartitionLevel)
            : base("api/account/{accountid}/{servicelicense}/{servicescopeid}/{servicetype}/{method}", context, circuitBreakerPartitionLevel)
        {
        }

        /// <summary>
        /// With accountId A, tenantId T and serviceType S the segments give
        /// api/account/A/service-license/T/S/products; the tenant id goes into the servicescopeid
        /// slot.
        /// </summary>
        public async Task<List<ProductLicense>> GetProductLicense(string accountId, string tenantId, string serviceType)
        {
            var request = this.CreateRequest(HttpMethod.Get)
                .AddUriSegment("accountid", accountId)
                .AddUriSegment("servicelicense", "service-license")
                .AddUriSegment("servicescopeid", tenantId)
                .AddUriSegment("servicetype", serviceType)
                .AddUriSegment("method", "products");

            // Extract the response.
            var response = await this.Context.ExecuteAsync<List<ProductLicense>>(
                request,
                this.CircuitBreakerPartitionLevel).ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                // Something wrong reading the response.
                throw new ApiRequestException(response, this.FormatExceptionMessage(FailMessageGet));
            }

            return response.Data;
        }

        /// <summary>
        /// Same path as GetProductLicense but ending in status, e.g.
        /// api/account/A/service-license/T/S/status, and deserialized into a single
        /// LicenseAttributes record.
        /// </summary>
        public async Task<LicenseAttributes> GetProductLicenseAttributes(string accountId, string tenantId, string serviceType)
        {
            var request = this.CreateRequest(HttpMethod.Get)
                .AddUriSegment("accountid", accountId)
                .AddUriSegment("servicelicense", "service-license")
                .AddUriSegment("servicescopeid", tenantId)
                .AddUriSegment("servicetype", serviceType)
                .AddUriSegment("method", "status");

            // Extract the response.
            var response = await this.Context.ExecuteAsync<LicenseAttributes>(
                request,
                this.CircuitBreakerPartitionLevel).ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                // Something wrong reading the response.
                throw new ApiRequestException(response, this.FormatExceptionMessage(FailMessageGetAttributes));
            }

            return response.Data;
        }
    }
}
