/*
 * Declares a single call that returns the current user's organization response.
 */
using System.Threading.Tasks;
using UiPath.Portal.Client.Models;

namespace UiPath.Portal.Client
{
    public interface IUserOrganizationApiResource
    {
        Task<UserOrganizationResponse> GetAsync();
    }
}
