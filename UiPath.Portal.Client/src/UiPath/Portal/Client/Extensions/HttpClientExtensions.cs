/*
 * Extension methods that send a request through the client's circuit-breaker policy and capture
 * the outcome in an ApiHttpResponse instead of throwing. The builder overloads only build the
 * HttpRequestMessage and delegate to the message overloads. Those differ in how the body is read:
 * as a string, deserialized from JSON into T, or as bytes. Each message overload catches every
 * exception from the policy, the send, the read or the parse and stores it in ErrorException. The
 * response is disposed before the result reaches the caller, so callers should use the captured
 * content and status rather than read ResponseMessage.Content.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Polly;
using Polly.CircuitBreaker;
using UiPath.Portal.Client.Core;

namespace UiPath.Portal.Client.Extensions
{
    public static class HttpClientExtensions
    {
        public static Task<IApiHttpResponse> ExecuteAsync(
            this ApiHttpClient client,
            IHttpRequestMessageBuilder messageBuilder,
            System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken))
        {
            // Build runs outside any try, so a failure while building reaches the caller as an
            // exception instead of landing in ErrorException.
            HttpRequestMessage request = messageBuilder.Build();

            return client.ExecuteAsync(request, cancellation);
        }

        public static Task<IApiHttpResponse<T>> ExecuteAsync<T>(
            this ApiHttpClient client,
            IHttpRequestMessageBuilder messageBuilder,
            System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken))
        {
            HttpRequestMessage request = messageBuilder.Build();

            return client.ExecuteAsync<T>(request, cancellation);
        }

        public static async Task<IApiHttpResponse> ExecuteAsync(
            this ApiHttpClient client,
            HttpRequestMessage message,
            System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken))
        {
            try
            {
                // Disposed when the using block exits, so the ResponseMessage stored in the result
                // is already disposed. That is why ContentString is read inside the block.
                using (var response =
                    await client
                        .CircuitBreakerPolicy
                        .ExecuteAsync(async () =>
                        {
                            return await client.SendAsync(message, cancellation);
                        }))
                {
                    string contentString = await response.Content.ReadAsStringAsync();

                    return new ApiHttpResponse
                    {
                        ContentString = contentString,
                        RequestMessage = message,
                        ResponseMessage = response,
                        ErrorException = null
                    };
                }
            }
            catch (Exception ex)
            {
                // Only the exception is kept. With no ResponseMessage, StatusCode reads
                // ExpectationFailed and IsSuccessful is false.
                return new ApiHttpResponse { ErrorException = ex };
            }
        }

        public static async Task<IApiHttpResponse<T>> ExecuteAsync<T>(
            this ApiHttpClient client,
            HttpRequestMessage message,
            System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken))
        {
            // Declared outside the try so the catch can still report whatever was received before
            // the failure.
            HttpResponseMessage response = null;
            string responseContent = null;
            T responseParsed = default(T);

            try
            {
                response = await client.CircuitBreakerPolicy.ExecuteAsync(async () =>
                {
                    return await client.SendAsync(message, cancellation);
                });

                if (response.IsSuccessStatusCode)
                {
                    responseContent = await response.Content.ReadAsStringAsync();
                }
                else
                {
                    // For an error status, a failure while reading the body is swallowed and
                    // responseContent stays null. The error response is then still reported
                    // through one of the two branches below.
                    try
                    {
                        responseContent = await response.Content.ReadAsStringAsync();
                    }
                    catch
                    {
                        // continue
                    }
                }

                // Runs for error statuses too. An error body that parses as T fills Data. One that
                // does not parse throws into the catch, which keeps the content and response and
                // sets ErrorException.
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
            catch (Exception ex)
            {
                return new ApiHttpResponse<T>
                {
                    ContentString = responseContent,
                    Data = responseParsed,
                    RequestMessage = message,
                    ResponseMessage = response,
                    ErrorException = ex
                };
            }
            finally
            {
                // Runs after the result object is built, so the returned ResponseMessage is
                // disposed in both branches.
                response?.Dispose();
            }
        }

        public static async Task<IApiHttpResponse<byte[]>> ExecuteWithBytesResponseAsync(
            this ApiHttpClient client,
            HttpRequestMessage message,
            System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken))
        {
            HttpResponseMessage response = null;

            try
            {
                response = await client.CircuitBreakerPolicy.ExecuteAsync(async () =>
                {
                    return await client.SendAsync(message, cancellation);
                });

                // Read regardless of status, so an error body comes back as Data; IsSuccessful
                // still reflects the status code.
                var content = await response.Content.ReadAsByteArrayAsync();

                return new ApiHttpResponse<byte[]>
                {
                    Data = content,
                    RequestMessage = message,
                    ResponseMessage = response,
                    ErrorException = null
                };
            }
            catch (Exception ex)
            {
                // ResponseMessage is null here when the send itself failed.
                return new ApiHttpResponse<byte[]> { RequestMessage = message, ResponseMessage = response, ErrorException = ex };
            }
            finally
            {
                response?.Dispose();
            }
        }
    }
}
