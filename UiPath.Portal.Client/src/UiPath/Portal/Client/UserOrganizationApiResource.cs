/*
 * Fetches the user organization and account info from api/organization/UserOrganizationInfo, a
 * fixed path handed to the base class. The request goes through the shared client context under
 * the given circuit-breaker partition. Any failure, a 404 included, throws ApiRequestException.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using TaskMining.Portal.Client.CircuitBreaker;
using TaskMining.Portal.Client.Core.Http;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.Extensions;
using UiPath.Portal.Client.Models;

namespace UiPath.Portal.Client
{
    [Obsolete("Calling this API should be avoided as it is intended for 'internal' usage in portal UX.")]
    public class UserOrganizationApiResource : OrganizationApiResourceBase, IUserOrganizationApiResource
    {
        private const string FailMessageGet = "Failed to get user account info.";

        /// <summary>
        /// Unlike the task mining resources, the path is fixed here; only the context and partition
        /// level come from the caller.
        /// </summary>
        public UserOrganizationApiResource(
                                        ApiClientContext context,
                                        CircuitBreakerPartitionLevel circuitBreakerPartitionLevel)
            : base("api/organization/UserOrganizationInfo", context, circuitBreakerPartitionLevel)
        {
        }
        #region IUserOrganizationApi

        public async Task<UserOrganizationResponse> GetAsync()
        {
            IHttpRequestMessageBuilder request = CreateRequest(HttpMethod.Get);

            IApiHttpResponse<UserOrganizationResponse> response
                = await this.Context.ExecuteAsync<UserOrganizationResponse>(request, this.CircuitBreakerPartitionLevel).ConfigureAwait(false);

            // No status is special-cased; the whole response is passed to the exception together
            // with the formatted message.
            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, this.FormatExceptionMessage(FailMessageGet));
            }

            return response.Data;
        }
        #endregion
    }
}
