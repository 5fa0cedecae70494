using System.Net;
using System.Threading.Tasks;
using UiPath.Portal.Client.AiFabric.Models;

namespace UiPath.Portal.Client.AiFabric
{
    /// <summary>
    /// Dataset calls are always scoped by project. In GetAsync and EnsureDatasetAsync the dataset
    /// id comes first and the project id second. Both are strings, so a swapped pair still
    /// compiles. EnsureDatasetAsync reports existence through the returned status code, 204 or 404,
    /// rather than a bool. CreateAsync and UpdateAsync have the same signatures as on
    /// IProjectApiResource.
    /// </summary>
    public interface IDatasetApiResource
    {
        /// <summary>
        /// Returns a task that will resolve into the dataset.
        /// </summary>
        /// <param name="datasetId">The identifier of the dataset.</param>
        /// <param name="projectId">The identifier of the project the dataset is in.</param>
        Task<Dataset> GetAsync(string datasetId, string projectId);
        /// <summary>
        /// Returns a task that will resolve if the dataset exists (HTTP 204) or does not exist (HTTP 404).
        /// Returns an error in any other case.
        /// </summary>
        /// <param name="datasetId">The identifier of the dataset.</param>
        /// <param name="projectId">The identifier of the project the dataset is in.</param>
        Task<HttpStatusCode> EnsureDatasetAsync(string datasetId, string projectId);

        /// <summary>
        /// Returns a task that will resolve into a collection of datasets from the project with identifier {projectId}.
        /// </summary>
        /// <param name="projectId">The identifier of the project the datasets are in.</param>
        Task<EntityCollection<Dataset>> ListAsync(string projectId);

        /// <summary>
        /// Returns a task that will resolve into the details of a dataset created with the name 
        /// {name} and description {description} that is in the project {projectId}.
        /// The dataset is created in the same region as the project it is in.
        /// </summary>
        Task<DatasetResponse> CreateAsync(string name, string description, string projectId);

        /// <summary>
        /// Returns a task that will resolve into the details of a dataset with id {id},
        /// updated with name {name} and description {description} that is in the project {projectId}.
        /// </summary>
        Task<DatasetResponse> UpdateAsync(string id, string name, string description, string projectId);
    }
}
