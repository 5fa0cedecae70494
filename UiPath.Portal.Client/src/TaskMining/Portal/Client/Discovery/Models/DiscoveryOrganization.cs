/*
 * Carries one organization record as read by GetOrganizationAsync; every property is a plain
 * settable value for JSON binding.
 */
namespace TaskMining.Portal.Client.Discovery.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Represents an organization into the service discovery API.
    /// </summary>
    public class DiscoveryOrganization
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string LogicalName { get; set; }

        public string Country { get; set; }

        public string Region { get; set; }

        public string Status { get; set; }

        public string Language { get; set; }

        public DateTime CreatedOn { get; set; }

        public string TenantsUrl { get; set; }

        /// <summary>
        /// Keyed tenant map; GetOrganizationAsync overwrites it with the discovery result's tenants
        /// after deserializing.
        /// </summary>
        public Dictionary<string, DiscoveryTenant> Tenants { get; set; }
    }
}
