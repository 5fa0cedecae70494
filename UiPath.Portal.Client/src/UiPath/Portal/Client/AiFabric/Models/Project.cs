/*
 * A project record with its owning account, tenant and organization ids, creation and modification
 * audit fields, name and description, and counts of active pipelines and deployed packages.
 */
using System;

namespace UiPath.Portal.Client.AiFabric.Models
{
    public class Project
    {
        public string Id { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public string AccountId { get; set; }
        public string TenantId { get; set; }
        public string OrganizationId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int ActivePipelines { get; set; }
        public int DeployedPackages { get; set; }
    }
}
