/*
 * Declares tenant calls that list an organization's tenants and query its available services; the
 * services query takes both the organization id and its name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.Portal.Client.Models;

namespace UiPath.Portal.Client
{
    public interface ITenantApiResource
    {
        Task<List<Tenant>> ListAsync(string organizationId);
        Task<TenantServiceResponse> AvailableServicesAsync(string organizationId, string organizationName);
    }
}
