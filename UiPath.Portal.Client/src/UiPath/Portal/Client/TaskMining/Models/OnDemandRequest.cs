/*
 * One on-demand upload request for a user in a project and tenant, with who asked and when;
 * returned by TaskMiningOnDemandRequestResource.
 */
using System;

namespace UiPath.Portal.Client.TaskMining.Models
{
    public class OnDemandRequest
    {
        public string UserId { get; set; }
        public Guid ProjectId { get; set; }
        public Guid TenantId { get; set; }
        public string RequestedBy { get; set; }
        public DateTime RequestedDate { get; set; }
    }
}
