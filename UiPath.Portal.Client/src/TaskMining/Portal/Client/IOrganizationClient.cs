/*
 * Contract for an organization client whose Tenants resource fetches tenant details asynchronously
 * by account id and tenant id.
 */
using System.Threading.Tasks;
using TaskMining.Portal.Client.Models;

namespace TaskMining.Portal.Client
{
    public interface IOrganizationApiResource
    {
        Task<OrganizationTenantDetails> GetTenantDetails(string accountId, string tenantId);
    }

    public interface IOrganizationClient
    {
        IOrganizationApiResource Tenants { get; }
    }
}
