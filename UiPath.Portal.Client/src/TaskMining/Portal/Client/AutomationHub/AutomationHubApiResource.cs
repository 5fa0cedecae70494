/*
 * Calls automation hub openapi endpoints through the template "api/v1/openapi/{method}", filling
 * the method segment with a different operation name per call. Every method sends its request
 * through the shared context with this resource's circuit breaker partition level. On failure each
 * throws ApiRequestException carrying the server's message when the body parsed. On success each
 * returns the data field of the AhResponse envelope rather than the envelope itself.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using TaskMining.Portal.Client.AutomationHub.Models;
using TaskMining.Portal.Client.AutomationHub.Models.Responses;
using TaskMining.Portal.Client.CircuitBreaker;
using UiPath.Portal.Client.Core;

namespace TaskMining.Portal.Client.AutomationHub
{
    public class AutomationHubApiResource : ApiResource<AutomationHubEndpoints>, IAutomationHubApiResource
    {
        public AutomationHubApiResource(ApiClientContext context, CircuitBreakerPartitionLevel circuitBreakerPartitionLevel)
            : base(
                "api/v1/openapi/{method}",
                context,
                circuitBreakerPartitionLevel)
        {
        }

        /// <summary>
        /// The schema comes back as an untyped object because AhQuestionnaireSchemaResponse wraps
        /// object. The sourceType query value "TM" is added with escaping enabled.
        /// </summary>
        public async Task<object> GetQuestionnaireSchema()
        {
            IHttpRequestMessageBuilder request =
                CreateRequest(HttpMethod.Get)
                    .AddUriSegment("method", "questionnaireschema")
                    .AddQueryParameter("sourceType", "TM", escape: true);

            var response = await Context
                .ExecuteAsync<AhQuestionnaireSchemaResponse>(request, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(response.Data?.Message));
            }

            return response.Data.Data;
        }

        public async Task<AhIdea> GetIdea(string ideaId)
        {
            // Extends the base template with a trailing {ideaid} segment, so both segments must be
            // filled. For example, ideaId "42" yields api/v1/openapi/automations/42.
            IHttpRequestMessageBuilder request =
                CreateRequest($"{ResourcePath}/{{ideaid}}", HttpMethod.Get)
                    .AddUriSegment("method", "automations")
                    .AddUriSegment("ideaid", ideaId);

            var response = await Context
                .ExecuteAsync<AhIdeaResponse>(request, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(response.Data?.Message));
            }

            return response.Data.Data;
        }

        /// <summary>
        /// ideaJson is sent verbatim as a UTF-8 application/json body with no serialization, so the
        /// caller must pass a complete JSON document. It is posted to the idea-from-schema
        /// operation.
        /// </summary>
        public async Task<AhIdea> SubmitIdea(string ideaJson)
        {
            IHttpRequestMessageBuilder request =
                CreateRequest(HttpMethod.Post)
                    .UseContent(new StringContent(ideaJson, Encoding.UTF8, "application/json"))
                    .AddUriSegment("method", "idea-from-schema");

            var response = await Context
                .ExecuteAsync<AhIdeaResponse>(request, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(response.Data?.Message));
            }

            return response.Data.Data;
        }

        /// <summary>
        /// Fetches the category levels and category tree in one GET on the hierarchy operation.
        /// </summary>
        public async Task<AhHierarchy> GetHierarchy()
        {
            IHttpRequestMessageBuilder request =
                CreateRequest(HttpMethod.Get)
                    .AddUriSegment("method", "hierarchy");

            var response = await Context
                .ExecuteAsync<AhHierarchyResponse>(request, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(response.Data?.Message));
            }

            return response.Data.Data;
        }
    }
}
