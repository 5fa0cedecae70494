namespace TaskMining.Portal.Client.Discovery.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// Represents a tenant into the service discovery API.
    /// </summary>
    public class DiscoveryTenant
    {
        public string TenantUrl { get; set; }

        /// <summary>
        /// Service URLs keyed by string per service instance; null until assigned.
        /// </summary>
        public Dictionary<string, DiscoveryServiceUrls> ServiceInstances { get; set; }
    }
}
