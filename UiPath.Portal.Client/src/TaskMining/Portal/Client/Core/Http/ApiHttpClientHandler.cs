/*
 * Passes each request unchanged to its inner handler, adding nothing, so it serves as a
 * pass-through link in an HttpClient handler chain.
 */
namespace TaskMining.Portal.Client.Core.Http
{
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    public class ApiHttpClientHandler : DelegatingHandler
    {
        /// <summary>
        /// InnerHandler stays unset here and must be assigned before the first send.
        /// </summary>
        public ApiHttpClientHandler()
        {
        }

        public ApiHttpClientHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return base.SendAsync(request, cancellationToken);
        }
    }
}
