/*
 * Reads all licenses of one account from the License service. The path template holds an
 * {accountid} placeholder that GetAccountLicenses fills, and the circuit-breaker partition level
 * is chosen by whoever constructs the resource.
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

    public class AccountLicenseApiResource : ApiResource<LicenseEndpoints>, IAccountLicenseApiResource
    {
        private const string FailMessageGet = "Failed to get account licenses.";

        /// <summary>
        /// The partition level is taken from the caller; LicenseClient passes Tenant.
        /// </summary>
        public AccountLicenseApiResource(ApiClientContext<LicenseEndpoints> context, CircuitBreakerPartitionLevel circuitBreakerPartitionLevel)
            : base("api/account/{accountid}/account-license", context, circuitBreakerPartitionLevel)
        {
        }

        /// <summary>
        /// The account id is the only varying input; a failed call throws ApiRequestException,
        /// otherwise the deserialized list is returned as is.
        /// </summary>
        public async Task<List<AccountLicense>> GetAccountLicenses(string accountId)
        {
            var request = this.CreateRequest(HttpMethod.Get)
                .AddUriSegment("accountid", accountId);

            // Extract the response.
            var response = await this.Context.ExecuteAsync<List<AccountLicense>>(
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
