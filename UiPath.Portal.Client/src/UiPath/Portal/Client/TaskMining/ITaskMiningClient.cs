/*
 * Declares the task mining client as four resource groups: projects, studies, on-demand requests
 * and dataset metadata, each an interface of async calls. Study calls look up a study by its Aif
 * dataset id, start an upload, fetch a public key and report upload status.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.Portal.Client.TaskMining.Models;
using TaskMining.Portal.Client.TaskMining.Models.Dataset;

namespace UiPath.Portal.Client.TaskMining
{
    public interface ITaskMiningClient
    {
        ITaskMiningProjectResource Projects { get; }

        ITaskMiningStudyResource Studies { get; }

        ITaskMiningOnDemandRequestResource OnDemandRequests { get; }

        ITaskMiningMetadataResource Metadata { get; }
    }

    public interface ITaskMiningMetadataResource
    {
        /// <summary>
        /// GetMetadata and SaveMetadata have no Async suffix, though both return tasks.
        /// </summary>
        Task<DatasetMetadata> GetMetadata(Guid studyId);

        Task SaveMetadata(DatasetMetadata metadata);
    }

    public interface ITaskMiningOnDemandRequestResource
    {
        /// <summary>
        /// The qualified name resolves to UiPath.Portal.Client.TaskMining.Models.OnDemandRequest.
        /// </summary>
        Task<IReadOnlyCollection<Models.OnDemandRequest>> GetUploadRequests(Guid projectId);
    }

    public interface ITaskMiningProjectResource
    {
        Task<EntitySet<Project>> ListAsync();
    }

    public interface ITaskMiningStudyResource
    {
        Task<Study> GetForAifDatasetAsync(string aifDatasetId);

        /// <summary>
        /// Note: endpoint did not previously support optional aifProjectId POST parameter (20.9)
        /// </summary>
        Task<UploadStartResponse> RequestUploadStartAsync(UploadStartPayload payload);

        /// <summary>
        /// Takes the study id and a separate request payload.
        /// </summary>
        Task<StudyPublicKeyResponse> GetPublicKeyAsync(Guid studyId, StudyPublicKeyRequest payload);

        Task ReportUploadStatusAsync(UploadStatusPayload payload);
    }
}
