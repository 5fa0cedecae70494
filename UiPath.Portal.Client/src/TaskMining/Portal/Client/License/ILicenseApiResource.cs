/*
 * Contracts for reading licenses: for a tenant and service type, either the list of product
 * licenses or their attributes; for an account, the list of account licenses.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TaskMining.Portal.Client.License.Models;

namespace TaskMining.Portal.Client.License
{
    public interface ILicenseApiResource
    {
        Task<List<ProductLicense>> GetProductLicense(string accountId, string tenantId, string serviceType);
        Task<LicenseAttributes> GetProductLicenseAttributes(string accountId, string tenantId, string serviceType);
    }

    public interface IAccountLicenseApiResource
    {
        Task<List<AccountLicense>> GetAccountLicenses(string accountId);
    }
}
