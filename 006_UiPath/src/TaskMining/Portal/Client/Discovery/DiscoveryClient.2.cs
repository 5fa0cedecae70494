using System.Threading.Tasks;
using System.Net.Http;
using TaskMining.Portal.Client.CircuitBreaker;
using TaskMining.Portal.Client.Core.Http;
using TaskMining.Portal.Client.Discovery.Models;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.Extensions;

namespace TaskMining.Portal.Client.Discovery
{
    public interface IDiscoveryApiResource
    {
        Task<DiscoveryResult> GetServiceDiscoveryAsync();

        Task<DiscoveryOrganization> GetOrganizationAsync();

        Task<DiscoveryOrganizationInfo> GetOrganizationInfoAsync(string url);

        Task<DiscoveryTenantInfo> GetTenantInfoAsync(string url);
    }

    public interface IDiscoveryClient
    {
        IDiscoveryApiResource Discovery { get; }
    }
}
