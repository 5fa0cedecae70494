/*
 * Reads the service discovery document and the organization and tenant records it points to, and
 * turns each failed call into an ApiRequestException. Three methods send a GET through
 * Context.ExecuteAsync under the Url circuit-breaker partition level and return the deserialized
 * data. GetOrganizationAsync chains two calls. It first fetches the discovery result, then reads
 * its OrganizationUrl straight through the context's HttpClient and copies the discovery tenants
 * onto the organization it gets back.
 */
namespace TaskMining.Portal.Client.Discovery
{
    using System;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using global::TaskMining.Portal.Client.CircuitBreaker;
    using global::TaskMining.Portal.Client.Discovery.Models;
    using UiPath.Portal.Client.Core;
    using UiPath.Portal.Client.Extensions;

    /// <summary>
    /// Provides an API Resource to communicate with the Service Discovery API.
    /// </summary>
    internal class DiscoveryApiResource : ApiResource<DiscoveryEndpoints>, IDiscoveryApiResource
    {
        /// <summary>
        /// Base messages that FormatExceptionMessage turns into the text of the thrown
        /// ApiRequestException, one for each kind of lookup.
        /// </summary>
        private const string FailMessageGet = "Failed to get discovery result.";
        private const string FailMessageGetOrganization = "Failed to get discovery organization info.";
        private const string FailMessageGetTenant = "Failed to get discovery tenant info.";

        /// <summary>
        /// With an empty resource path, each request is built only from the path given to
        /// CreateRequest; the Url partition level is passed to every ExecuteAsync call in this
        /// class.
        /// </summary>
        public DiscoveryApiResource(ApiClientContext<DiscoveryEndpoints> context)
            : base(string.Empty, context, CircuitBreakerPartitionLevel.Url)
        {
        }

        /// <summary>
        /// Requests the empty relative path; the caller gets Data only when the response reports
        /// success, otherwise an exception is thrown.
        /// </summary>
        public async Task<DiscoveryResult> GetServiceDiscoveryAsync()
        {
            // Prepare the request.
            var request = this.CreateRequest(string.Empty, HttpMethod.Get);

            // Extract the response.
            var response = await this.Context.ExecuteAsync<DiscoveryResult>(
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
        /// The caller-supplied url is handed to CreateRequest as the request path; otherwise the
        /// flow matches GetServiceDiscoveryAsync.
        /// </summary>
        public async Task<DiscoveryOrganizationInfo> GetOrganizationInfoAsync(string url)
        {
            // Prepare the request.
            var request = this.CreateRequest(url, HttpMethod.Get);

            // Extract the response.
            var response = await this.Context.ExecuteAsync<DiscoveryOrganizationInfo>(
                request,
                this.CircuitBreakerPartitionLevel).ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                // Something wrong reading the response.
                throw new ApiRequestException(response, this.FormatExceptionMessage(FailMessageGetOrganization));
            }

            return response.Data;
        }

        public async Task<DiscoveryTenantInfo> GetTenantInfoAsync(string url)
        {
            // Prepare the request.
            var request = this.CreateRequest(url, HttpMethod.Get);

            // Extract the response.
            var response = await this.Context.ExecuteAsync<DiscoveryTenantInfo>(
                request,
                this.CircuitBreakerPartitionLevel).ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                // Something wrong reading the response.
                throw new ApiRequestException(response, this.FormatExceptionMessage(FailMessageGetTenant));
            }

            return response.Data;
        }

        public async Task<DiscoveryOrganization> GetOrganizationAsync()
        {
            // A failed discovery call throws here, before any organization request is sent.
            var discovery = await this.GetServiceDiscoveryAsync();

            // The context's HttpClient is used directly, so this request does not go through
            // ExecuteAsync and gets no circuit-breaker partition level.
            var client = this.Context.HttpClient;

            // Declared outside the try so the catch block can report whatever arrived: response
            // stays null if GetAsync itself throws, and responseString stays empty unless the body
            // was read.
            HttpResponseMessage response = null;
            string responseString = string.Empty;
            DiscoveryOrganization organization;

            try
            {
                response = await client.GetAsync(discovery.OrganizationUrl).ConfigureAwait(false);
                // A non-success status becomes an HttpRequestException here, which the catch below
                // wraps the same way as a network or JSON failure.
                response.EnsureSuccessStatusCode();
                responseString = await response.Content.ReadAsStringAsync();
                organization = JsonConvert.DeserializeObject<DiscoveryOrganization>(responseString);
            }
            catch (Exception ex)
            {
                // Builds a response record for the failed call by hand, so callers get an
                // ApiRequestException that carries the request, the raw response, the body read so
                // far and the original exception.
                var apiResponse = new ApiHttpResponse<DiscoveryOrganization>()
                {
                    ContentString = responseString,
                    RequestMessage = new HttpRequestMessage
                    {
                        RequestUri = new Uri(discovery.OrganizationUrl),
                        Method = HttpMethod.Get
                    },
                    ResponseMessage = response,
                    ErrorException = ex,
                };

                throw new ApiRequestException(apiResponse, this.FormatExceptionMessage(FailMessageGetOrganization));
            }

            // Tenants come from the discovery result and replace any tenants that the organization
            // body contained.
            organization.Tenants = discovery.Tenants;
            return organization;
        }
    }
}
