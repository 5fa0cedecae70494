using System;
using System.Collections.Generic;
using UiPath.Portal.Client.TaskMining.Models;

namespace UiPath.TaskMining.Uploader.App.Core.Model
{
    /// <summary>
    /// What the study service answered to the upload start, and the dataset files already uploaded.
    /// </summary>
    public class StartUploadInfo
    {
        public Guid CompanyId { get; set; }

        public Guid TenantId { get; set; }

        public Guid StudyId { get; set; }

        public OrganizationPublicKey PublicKeyBundle { get; set; }

        /// <summary>
        /// Paths relative to the dataset.
        /// </summary>
        public List<string> ExistingFiles { get; set; }
    }
}
