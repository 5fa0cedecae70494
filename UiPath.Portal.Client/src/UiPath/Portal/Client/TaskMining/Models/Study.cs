/*
 * A study within a tenant and optionally a project, with its user, file count, total file size and
 * status; returned by TaskMiningStudyResource.GetForAifDatasetAsync.
 */
using System;

namespace UiPath.Portal.Client.TaskMining.Models
{
    public class Study
    {
        public Guid Id { get; set; }
        public Guid TenantId { get; set; }

        public Guid? ProjectId { get; set; }

        public string UserId { get; set; }
        public string Name { get; set; }
        public int NumberOfFiles { get; set; }
        public long SizeOfFiles { get; set; }
        public StudyStatus Status { get; set; }

        public DateTime CreatedAt { get; set; }
        public DateTime? ModifiedAt { get; set; }
    }
}
