/*
 * Contract for an identity client whose Settings resource fetches an account's email settings
 * asynchronously by account id.
 */
using System.Threading.Tasks;
using TaskMining.Portal.Client.Identity.Models;

namespace TaskMining.Portal.Client.Identity
{
    public interface IIdentitySettingsApiResource
    {
        Task<IdentitySettingsResponse> GetEmailSettingsAsync(string accountId);
    }

    public interface IIdentityClient
    {
        IIdentitySettingsApiResource Settings { get; }
    }
}
