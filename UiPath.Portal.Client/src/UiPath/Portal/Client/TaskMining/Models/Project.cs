/*
 * Task mining project as listed by TaskMiningProjectResource, with configuration flags, creation
 * audit fields and deactivation details.
 */
using System;

namespace UiPath.Portal.Client.TaskMining.Models
{
    public class Project
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Nullable, so a project with no configuration record carries no timestamp.
        /// </summary>
        public DateTime? ConfigurationTimestamp { get; set; }
        public int UserAmount { get; set; }
        public Guid TenantId { get; set; }
        public bool IsQueueConfigured { get; set; }
        public bool IsVocabularyLoaded { get; set; }
        public bool IsDefault { get; set; }

        public DateTime CreatedAt { get; set; }
        public string CreatedBy { get; set; }

        public bool IsArchived { get; set; }

        /// <summary>
        /// Nullable, so a project with no deactivation record carries no date.
        /// </summary>
        public DateTime? DeactivatedAt { get; set; }
        public string DeactivatedBy { get; set; }
    }
}
