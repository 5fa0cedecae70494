namespace TaskMining.Portal.Client.Discovery.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// Represents a tenant to the service discovery API.
    /// </summary>
    public class DiscoveryTenantInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Status { get; set; }

        public string LogicalName { get; set; }

        /// <summary>
        /// A list here, where DiscoveryTenant keys its service instances in a dictionary instead.
        /// </summary>
        public List<DiscoveryTenantServiceInfo> TenantServiceInstances { get; set; }
    }
}
