/*
 * Abstract settings for uploading straight to an API endpoint. It adds the base URL, API version,
 * organization, tenant, project, dataset, organization public key and study identifier to the
 * DataUpload defaults. None of these gets a default here, so each reference-typed property starts
 * as null until configuration fills it in.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.Models;
using UiPath.Portal.Client.TaskMining.Models;
using Project = UiPath.Portal.Client.TaskMining.Models.Project;

namespace UiPath.ProcessDiscovery.Queue.Settings
{
    [ExcludeFromCodeCoverage]
    public abstract class DirectDataUpload : DataUpload
    {
        public string ApiBaseUrl { get; set; }
        public string ApiVersion { get; set; }
        public string Organization { get; set; }
        public Tenant Tenant { get; set; }
        public Project Project { get; set; }
        public Dataset Dataset { get; set; }
        public OrganizationPublicKey PublicKey { get; set; }
        public Guid StudyId { get; set; }
    }
}
