/*
 * Exposes the tenant and user organization resources of the portal client.
 */
namespace UiPath.Portal.Client
{
    public interface IPortalClient
    {
        ITenantApiResource Tenants { get; }
        IUserOrganizationApiResource UserOrganization { get; }
    }
}
