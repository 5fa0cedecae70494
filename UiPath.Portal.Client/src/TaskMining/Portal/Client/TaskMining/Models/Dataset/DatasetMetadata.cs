/*
 * Describes one uploaded dataset: its company, tenant, study, project and dataset identifiers, its
 * name, the uploader version string and its encryption settings.
 */
namespace TaskMining.Portal.Client.TaskMining.Models.Dataset
{
    using System;

    public class DatasetMetadata
    {
        public Guid CompanyId { get; set; }

        public Guid TenantId { get; set; }

        public Guid StudyId { get; set; }

        public Guid ProjectId { get; set; }

        public Guid DatasetId { get; set; }

        public string DatasetName { get; set; }

        public string UploaderVersion { get; set; }

        public DatasetEncryptionSettings Encryption { get; set; }
    }
}
