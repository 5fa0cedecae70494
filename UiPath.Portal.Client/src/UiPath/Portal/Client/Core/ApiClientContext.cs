/*
 * Sends built requests through per-partition circuit breakers and returns outcomes as response
 * objects rather than throwing. ExecuteAsync builds the message first, which sets the builder's
 * ResolvedUri. It then derives a partition value for the resource's level, takes or creates the
 * breaker for that level and value from the shared map, and runs SendAsync inside it. Every
 * exception, including an open breaker or cancellation, is caught and put in ErrorException, which
 * callers must check.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Portal.Client.Extensions;
using Newtonsoft.Json;
using Polly;
using Polly.CircuitBreaker;
using TaskMining.Portal.Client.CircuitBreaker;
using TaskMining.StudyUploader.Core.Extensions;

#endregion

namespace UiPath.Portal.Client.Core
{
    public class ApiClientContext
    {
        public ApiHttpClient HttpClient { get; set; }
        public ConcurrentDictionary<CircuitBreakerPartition, AsyncCircuitBreakerPolicy> CircuitBreakerPolicies { get; set; }
        public PortalAuthority Authority { get; set; }
        
        public HttpMessageHandler HttpClientHandler { get; set; }

        /// <summary>
        /// The new client gets neither the bearer header nor the base URI that
        /// ApiClient.CreateHttpClient sets after construction. AifClient never sets
        /// HttpClientHandler, so its contexts take the parameterless branch.
        /// </summary>
        public ApiHttpClient CreateCleanHttpClient()
        {
            if (HttpClientHandler == null)
            {
                return new ApiHttpClient();
            }
            else
            {
                return new ApiHttpClient(this.HttpClientHandler, false);
            }
        }
    }

    public class ApiClientContext<TEndpoints> : ApiClientContext
    {
        public TEndpoints Endpoints { get; set; }

        public async Task<IApiHttpResponse> ExecuteAsync(IHttpRequestMessageBuilder request,
            CircuitBreakerPartitionLevel partitionLevel, bool byteArrayContent = false,
            CancellationToken cancellation = default(CancellationToken), bool useBuiltinHttpClient = true, HttpClient client = null)
        {
            HttpResponseMessage response = null;

            try
            {
                // The explicit client argument wins, then the shared context client, then a new
                // HttpClient when useBuiltinHttpClient is false.
                var httpClient = client ?? (useBuiltinHttpClient ? HttpClient : new HttpClient());
                // Build must run before GetPolicyAsync, because URL partitions and the parameter
                // fallback read ResolvedUri, which Build sets.
                var message = request.Build();

                var requestPolicy = await GetPolicyAsync(request, partitionLevel).ConfigureAwait(false);

                // Only exceptions from SendAsync count toward the breaker; a response with an
                // error status code is returned normally.
                response = await requestPolicy.ExecuteAsync(async () =>
                  await httpClient.SendAsync(message, cancellation)).ConfigureAwait(false);

                var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var responseByteArray = byteArrayContent ? await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false) : null;

                return new ApiHttpResponse
                {
                    ContentString = responseContent,
                    ContentByteArray = responseByteArray,
                    RequestMessage = message,
                    ResponseMessage = response,
                    ErrorException = null
                };
            }
            catch (Exception exception)
            {
                // On failure only ErrorException is set; content, request and response stay null.
                return new ApiHttpResponse
                {
                    ErrorException = exception
                };
            }
            finally
            {
                response?.Dispose();
            }
        }

        /// <summary>
        /// Deserializes the body as JSON into T and always sends through the context's own
        /// HttpClient.
        /// </summary>
        public async Task<IApiHttpResponse<T>> ExecuteAsync<T>(IHttpRequestMessageBuilder request, CircuitBreakerPartitionLevel partitionLevel, CancellationToken cancellation = default(CancellationToken))
        {
            HttpResponseMessage response = null;
            string responseContent = null;
            var responseParsed = default(T);
            HttpRequestMessage message = null;

            try
            {
                message = request.Build();

                var requestPolicy = await GetPolicyAsync(request, partitionLevel).ConfigureAwait(false);

                response = await requestPolicy.ExecuteAsync(async () =>
                    await HttpClient.SendAsync(message, cancellation)).ConfigureAwait(false);

                responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // If this throws, the catch below still returns the raw ContentString, so
                // malformed JSON can be inspected.
                responseParsed = JsonConvert.DeserializeObject<T>(responseContent);

                return new ApiHttpResponse<T>
                {
                    ContentString = responseContent,
                    Data = responseParsed,
                    RequestMessage = message,
                    ResponseMessage = response,
                    ErrorException = null
                };
            }
            catch (Exception exception)
            {
                return new ApiHttpResponse<T>
                {
                    ContentString = responseContent,
                    Data = responseParsed,
                    RequestMessage = message,
                    ResponseMessage = response,
                    ErrorException = exception
                };
            }
            finally
            {
                response?.Dispose();
            }
        }

        private async Task<AsyncCircuitBreakerPolicy> GetPolicyAsync(IHttpRequestMessageBuilder request,
            CircuitBreakerPartitionLevel partitionLevel)
        {
            var partitionValue = await GetPartitionValue(request, partitionLevel);
            return GetCircuitBreakerPolicy(partitionLevel, partitionValue);
        }

        /// <summary>
        /// Maps each level to the request value that keys its breaker; for example, Project uses
        /// the projectId parameter, so each project trips its own breaker. Because
        /// GetParameterValue falls back to tenantId, then accountId, then ResolvedUri, a missing id
        /// still yields some key.
        /// </summary>
        private async Task<string> GetPartitionValue(IHttpRequestMessageBuilder request, CircuitBreakerPartitionLevel partitionLevel)
        {
            switch (partitionLevel)
            {
                case CircuitBreakerPartitionLevel.Account:
                    return await request.GetParameterValue("accountId").ConfigureAwait(false);

                case CircuitBreakerPartitionLevel.Tenant:
                    return await request.GetParameterValue("tenantId").ConfigureAwait(false);

                case CircuitBreakerPartitionLevel.Project:
                    return await request.GetParameterValue("projectId").ConfigureAwait(false);

                case CircuitBreakerPartitionLevel.Study:
                    return await request.GetParameterValue("studyId").ConfigureAwait(false);

                case CircuitBreakerPartitionLevel.Image:
                    return await request.GetParameterValue("imageId").ConfigureAwait(false);

                case CircuitBreakerPartitionLevel.Dataset:
                    return await request.GetParameterValue("datasetId").ConfigureAwait(false);

                case CircuitBreakerPartitionLevel.Url:
                    return request.ResolvedUri;
                
                // Dataset files are keyed by the blockBlob parameter, not by an id.
                case CircuitBreakerPartitionLevel.DatasetFile:
                    return await request.GetParameterValue("blockBlob").ConfigureAwait(false);

                case CircuitBreakerPartitionLevel.User:
                    return await request.GetParameterValue("userId").ConfigureAwait(false);

                case CircuitBreakerPartitionLevel.OnDemand:
                    return await GetOnDemandPartitionValue(request);

                case CircuitBreakerPartitionLevel.Metadata:
                    return await request.GetParameterValue("datasetId").ConfigureAwait(false);

                default:
                    throw new ArgumentOutOfRangeException(nameof(partitionLevel), partitionLevel, null);
            }
        }

        /// <summary>
        /// Uses tenant and study together when both are really present, otherwise whichever one is
        /// present, and accountId when neither is.
        /// </summary>
        private async Task<string> GetOnDemandPartitionValue(IHttpRequestMessageBuilder request)
        {
            var tenantId = await request.GetParameterValue("tenantId").ConfigureAwait(false);
            var studyId = await request.GetParameterValue("studyId").ConfigureAwait(false);
            // GetParameterValue returns ResolvedUri when nothing matches, so that value means no
            // tenant was found.
            tenantId = tenantId == request.ResolvedUri ? string.Empty : tenantId;
            // The study lookup also falls back to tenantId and accountId, so a value equal to the
            // tenant result means no study id was found; a real study id equal to the tenant id is
            // dropped too. With only accountId "a1", both lookups return "a1", and "a1" becomes
            // the key.
            studyId = studyId == request.ResolvedUri || studyId == tenantId ? string.Empty : studyId;
            var bothExist = !string.IsNullOrEmpty(tenantId) && !string.IsNullOrEmpty(studyId);
            var onlyTenantExists = !string.IsNullOrEmpty(tenantId) && string.IsNullOrEmpty(studyId);
            var onlyStudyExists = string.IsNullOrEmpty(tenantId) && !string.IsNullOrEmpty(studyId);
            
            if (bothExist)
            {
                // Example: tenantId "t1" and studyId "s9" give the key "t1/s9".
                return $"{tenantId}/{studyId}";
            }
            else if(onlyTenantExists)
            {
                return tenantId;
            }else if (onlyStudyExists)
            {
                return studyId;
            }

            // Reached when neither value survived the checks above; with no accountId this again
            // yields ResolvedUri.
            return await request.GetParameterValue("accountId").ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the breaker for a level and value, creating it on first use; the map is shared
        /// by all resources of the client.
        /// </summary>
        private AsyncCircuitBreakerPolicy GetCircuitBreakerPolicy(CircuitBreakerPartitionLevel partitionLevel, string partitionValue)
        {
            AsyncCircuitBreakerPolicy storedPolicy = null;
            // A linear scan over the map; a missing entry gives a default pair whose Value is
            // null.
            var element = CircuitBreakerPolicies.SingleOrDefault(p => p.Key.Level == partitionLevel && p.Key.Value == partitionValue);
            if (element.Value == null)
            {
                // Opens after PortalClientConstants.ApiHttpClient.ExceptionsAllowedBeforeBreaking
                // consecutive exceptions and stays open for one minute; the break and reset
                // callbacks do nothing.
                var policy = Policy
                    .Handle<Exception>()
                    .CircuitBreakerAsync(PortalClientConstants.ApiHttpClient.ExceptionsAllowedBeforeBreaking, TimeSpan.FromMinutes(1), (ex, t) => { },
                        () => { });

                var partition = new CircuitBreakerPartition { Level = partitionLevel, Value = partitionValue };
                // GetOrAdd returns whatever policy is already stored under this key, else stores
                // this one.
                storedPolicy = CircuitBreakerPolicies.GetOrAdd(partition, policy);
            }

            return element.Value ?? storedPolicy;
        }

    }
}
