namespace TaskMining.Portal.Client.Discovery.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// Represents a result from the service discovery API.
    /// </summary>
    public class DiscoveryResult
    {
        public string OrganizationUrl { get; set; }

        public string TenantsUrl { get; set; }

        /// <summary>
        /// Same tenant map shape as DiscoveryOrganization.Tenants; null until assigned.
        /// </summary>
        public Dictionary<string, DiscoveryTenant> Tenants { get; set; }
    }
}
