/*
 * Lists and uploads documents attached to an automation hub process, using the path template
 * "api/v1/openapi/automations/{processid}/documents". Each method builds a request from that
 * template and fills the processid segment. It runs the request through the shared context with
 * this resource's circuit breaker partition level. On an unsuccessful response it throws
 * ApiRequestException, using the server's message when a body was parsed.
 */
using System.Net.Http;
using System.Threading.Tasks;
using TaskMining.Portal.Client.AutomationHub.Models.Documents;
using TaskMining.Portal.Client.AutomationHub.Models.Payloads;
using TaskMining.Portal.Client.AutomationHub.Models.Responses;
using TaskMining.Portal.Client.CircuitBreaker;
using UiPath.Portal.Client.Core;

namespace TaskMining.Portal.Client.AutomationHub
{
    public class AhDocumentsApiResource : ApiResource<AutomationHubEndpoints>, IAhDocumentsApiResource
    {
        public AhDocumentsApiResource(ApiClientContext context, CircuitBreakerPartitionLevel circuitBreakerPartitionLevel)
            : base(
                "api/v1/openapi/automations/{processid}/documents",
                context,
                circuitBreakerPartitionLevel)
        {
        }

        /// <summary>
        /// Unwraps the AhResponse envelope, so the caller gets only the AhDocuments page from its
        /// data field.
        /// </summary>
        public async Task<AhDocuments> GetDocuments(string processId)
        {
            IHttpRequestMessageBuilder request =
                CreateRequest(HttpMethod.Get)
                    .AddUriSegment("processid", processId);

            var response = await Context
                .ExecuteAsync<AhDocumentsResponse>(request, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                // The null-conditional on Data covers a failed response with no parsed body, in
                // which case FormatExceptionMessage receives null.
                throw new ApiRequestException(response, FormatExceptionMessage(response.Data?.Message));
            }

            return response.Data.Data;
        }

        /// <summary>
        /// The payload is serialized as the JSON request body by UseJsonBody before the processid
        /// segment is filled.
        /// </summary>
        public async Task<AhUploadDocumentsResponse> UploadDocument(string processId, AhDocumentPayload document)
        {
            IHttpRequestMessageBuilder request =
                CreateRequest(HttpMethod.Post)
                    .UseJsonBody(document)
                    .AddUriSegment("processid", processId);

            var response = await Context
                .ExecuteAsync<AhUploadDocumentsResponse>(request, CircuitBreakerPartitionLevel)
                .ConfigureAwait(false);

            if (!response.IsSuccessful)
            {
                throw new ApiRequestException(response, FormatExceptionMessage(response.Data?.Message));
            }

            // Returns the whole envelope rather than its data, so callers also see the message and
            // status code.
            return response.Data;
        }
    }
}
