/*
 * Abstract base for portal organization resources that passes its path template, context and
 * partition level straight to ApiResource<PortalEndpoints>.
 */
using TaskMining.Portal.Client.CircuitBreaker;
using UiPath.Portal.Client.Core;

namespace UiPath.Portal.Client
{
    public abstract class OrganizationApiResourceBase : ApiResource<PortalEndpoints>
    {
        protected OrganizationApiResourceBase(
            string resourcePath,
            ApiClientContext context,
            CircuitBreakerPartitionLevel circuitBreakerPartitionLevel)
            : base(
                resourcePath,
                context,
                circuitBreakerPartitionLevel)
        {
        }
    }
}
