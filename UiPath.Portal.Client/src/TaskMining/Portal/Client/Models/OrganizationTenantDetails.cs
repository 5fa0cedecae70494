/*
 * Binds the tenant record that GetTenantDetails reads, including its region, status, audit ids and
 * times, and the list of service instances that belong to it.
 */
namespace TaskMining.Portal.Client.Models
{
    using System;
    using System.Collections.Generic;
    using global::TaskMining.Portal.Client.Discovery.Enums;
    using global::TaskMining.Portal.Client.Discovery.Models;

    public class OrganizationTenantDetails
    {
        public string Name { get; set; }

        public Guid Id { get; set; }

        public string Region { get; set; }

        public List<OrganizationTenantServiceInstance> ServiceInstances { get; set; }

        public InstanceStatus Status { get; set; }

        public string TenantUrl { get; set; }

        /// <summary>
        /// Separate from TenantUrl; each property binds only its own JSON name.
        /// </summary>
        public string Tenant_Url { get; set; }

        public Guid CreatedBy { get; set; }

        public DateTime CreatedOn { get; set; }

        public Guid UpdatedBy { get; set; }

        public DateTime UpdatedOn { get; set; }
    }
}
