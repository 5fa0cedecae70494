/*
 * Answer to RequestUploadStartAsync: company, tenant and study ids plus the organization public
 * key bundle.
 */
using System;

namespace UiPath.Portal.Client.TaskMining.Models
{
    public class UploadStartResponse
    {
        public Guid CompanyId { get; set; }
        public Guid TenantId { get; set; }

        public Guid StudyId { get; set; }

        public OrganizationPublicKey PublicKeyBundle { get; set; }
    }
}
