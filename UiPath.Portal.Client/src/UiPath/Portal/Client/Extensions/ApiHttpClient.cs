/*
 * HttpClient subclass that turns relative request URIs into absolute ones by prefixing BaseUri
 * just before each send. It also carries the circuit-breaker policy that the ExecuteAsync
 * extensions wrap every send in. BaseUri and CircuitBreakerPolicy are plain settable properties,
 * so they have to be assigned before the first request goes out.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using Polly.CircuitBreaker;
using TaskMining.Portal.Client.CircuitBreaker;

namespace UiPath.Portal.Client.Extensions
{
    public class ApiHttpClient : HttpClient
    {
        public ConcurrentDictionary<string, Policy> Policies { get; set; }

        public AsyncCircuitBreakerPolicy CircuitBreakerPolicy { get; set; }

        public ApiHttpClient()
            : base()
        {
        }

        public ApiHttpClient(HttpMessageHandler handler)
            : base(handler)
        {
        }

        public ApiHttpClient(HttpMessageHandler handler, bool disposeHandler)
            : base(handler, disposeHandler)
        {
        }

        public string BaseUri { get; set; }

        [Obsolete]
        public new Uri BaseAddress { get; set; }

        public override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            this.PrepareHttpRequestMessage(request);

            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        protected void PrepareHttpRequestMessage(HttpRequestMessage message)
        {
            // With no BaseUri the request is sent exactly as built.
            if (string.IsNullOrEmpty(this.BaseUri))
            {
                return;
            }

            var requestUri = message.RequestUri?.ToString();
            // This is plain string concatenation with no slash inserted: a BaseUri ending in "/"
            // plus "storage/metadata/abc" gives ".../storage/metadata/abc". A null RequestUri
            // yields the BaseUri alone.
            var absoluteUri = this.BaseUri + requestUri;

            message.RequestUri = new Uri(absoluteUri, UriKind.Absolute);
        }
    }
}
