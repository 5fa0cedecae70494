/*
 * Fetches organization email settings from the Identity api/setting resource under the Tenant
 * circuit-breaker partition level, and throws ApiRequestException when the call fails.
 */
namespace TaskMining.Portal.Client.Identity
{
    using System.Net.Http;
    using System.Threading.Tasks;
    using global::TaskMining.Portal.Client.CircuitBreaker;
    using global::TaskMining.Portal.Client.Identity.Models;
    using UiPath.Portal.Client.Core;
    using UiPath.Portal.Client.Extensions;

    public class IdentitySettingsApiResource : ApiResource<IdentityEndpoints>, IIdentitySettingsApiResource
    {
        private const string FailMessageGet = "Failed to get organization settings.";

        public IdentitySettingsApiResource(ApiClientContext context)
            : base("api/setting", context, CircuitBreakerPartitionLevel.Tenant)
        {
        }

        /// <summary>
        /// Puts the account id in partitionGlobalId and passes every EmailSettingKeys entry under
        /// the key parameter, so all nine SMTP settings are asked for in one GET.
        /// </summary>
        public async Task<IdentitySettingsResponse> GetEmailSettingsAsync(string accountId)
        {
            var request = this.CreateRequest(HttpMethod.Get)
                .AddQueryParameter(@"partitionGlobalId", accountId, true)
                .AddQueryParameters(@"key", KnownIdentitySettings.EmailSettingKeys, true);

            // Extract the response.
            var response = await this.Context.ExecuteAsync<IdentitySettingsResponse>(
                request,
                this.CircuitBreakerPartitionLevel).ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                // Something wrong reading the response.
                throw new ApiRequestException(response, this.FormatExceptionMessage(FailMessageGet));
            }

            // The result is a flat list of key/value pairs; callers match Key against the
            // KnownIdentitySettings constants.
            return response.Data;
        }
    }
}
