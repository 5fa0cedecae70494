/*
 * Describes one service instance inside OrganizationTenantDetails: its identifier, its region, its
 * type and status enums, and three separate address strings.
 */
namespace TaskMining.Portal.Client.Discovery.Models
{
    using System;
    using global::TaskMining.Portal.Client.Discovery.Enums;

    public class OrganizationTenantServiceInstance
    {
        public Guid Id { get; set; }

        public string Region { get; set; }

        public InstanceServiceType ServiceType { get; set; }

        public string Url { get; set; }

        public string Uri { get; set; }

        public InstanceStatus Status { get; set; }

        public string FriendlyUrl { get; set; }
    }
}
