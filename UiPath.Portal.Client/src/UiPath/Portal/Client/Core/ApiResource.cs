/*
 * Base for API resources. Each holds a path template, the shared client context and the
 * circuit-breaker partition level its requests use, and creates request builders from them.
 * Overloads that take a path ignore ResourcePath, and overloads without a method default to GET.
 */
#region

using System.Net.Http;
using TaskMining.Portal.Client.CircuitBreaker;

#endregion

namespace UiPath.Portal.Client.Core
{
    public abstract class ApiResource
    {
        protected ApiResource(string resourcePath, ApiClientContext context, CircuitBreakerPartitionLevel circuitBreakerPartitionLevel)
        {
            ResourcePath = resourcePath;
            Context = context;
            CircuitBreakerPartitionLevel = circuitBreakerPartitionLevel;
        }

        protected string ResourcePath { get; }

        protected ApiClientContext Context { get; }

        protected CircuitBreakerPartitionLevel CircuitBreakerPartitionLevel { get; }

        protected virtual IHttpRequestMessageBuilder CreateRequest()
        {
            return new HttpRequestMessageBuilder(ResourcePath);
        }

        protected virtual IHttpRequestMessageBuilder CreateRequest(HttpMethod method)
        {
            return new HttpRequestMessageBuilder(ResourcePath, method);
        }

        protected virtual IHttpRequestMessageBuilder CreateRequest(string path)
        {
            return new HttpRequestMessageBuilder(path);
        }

        protected virtual IHttpRequestMessageBuilder CreateRequest(string path, HttpMethod method)
        {
            return new HttpRequestMessageBuilder(path, method);
        }

        /// <summary>
        /// Appends " See inner exception for details." to the message, so "Upload failed." becomes
        /// "Upload failed. See inner exception for details."
        /// </summary>
        protected virtual string FormatExceptionMessage(string message)
        {
            return $"{message} See inner exception for details.";
        }
    }

    public abstract class ApiResource<TEndpoints> : ApiResource
    {
        protected ApiResource(string resourcePath, ApiClientContext context, CircuitBreakerPartitionLevel circuitBreakerPartitionLevel)
            : base(resourcePath, context, circuitBreakerPartitionLevel)
        {
        }

        /// <summary>
        /// Hides the base property with the typed context so ExecuteAsync is reachable; the as cast
        /// yields null if a non-generic or differently typed context was passed in.
        /// </summary>
        protected new ApiClientContext<TEndpoints> Context => base.Context as ApiClientContext<TEndpoints>;
    }
}
