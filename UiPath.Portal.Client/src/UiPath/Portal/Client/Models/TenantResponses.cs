/*
 * Deserialization shapes for tenant service listings: a generic page wrapper holding TotalCount
 * plus a Results array, specialised here for per-tenant service states.
 */
namespace UiPath.Portal.Client.Models
{
    public class AvailableServices
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class ItemsResponse<T>
    {
        public int TotalCount { get; set; }
        public T[] Results { get; set; }
    }

    public class TenantServiceResponse : ItemsResponse<TenantServiceState>
    {
    }

    /// <summary>
    /// Shows the tenant name and service type in the debugger view.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{Tenant.Name} - {ServiceType}")]
    public class TenantServiceState
    {
        public string ServiceType { get; set; }
        public TenantServiceStatus Status { get; set; }
        public TenantInfo Tenant { get; set; }
    }

    public class TenantInfo
    {
        public string Id { get; set; }
        public string LegacyId { get; set; }
        public string Name { get; set; }
    }
}
