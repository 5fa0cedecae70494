/*
 * Binds an AI Fabric resource to its versioned path: segment "seg", version "v1" and resource
 * "projects" give "seg/v1/projects", the template its requests start from.
 */
using TaskMining.Portal.Client.CircuitBreaker;
using UiPath.Portal.Client.Core;

namespace UiPath.Portal.Client.AiFabric
{
    public class AifApiResource : ApiResource<AifEndpoints>
    {
        public AifApiResource(ApiClientContext<AifEndpoints> context, string segment, string resource, CircuitBreakerPartitionLevel circuitBreakerPartitionLevel) : base($"{segment}/{context.Endpoints.Version}/{resource}", context, circuitBreakerPartitionLevel)
        {
        }
    }
}
