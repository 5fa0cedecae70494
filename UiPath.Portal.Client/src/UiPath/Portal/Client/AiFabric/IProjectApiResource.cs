using System.Threading.Tasks;
using UiPath.Portal.Client.AiFabric.Models;

namespace UiPath.Portal.Client.AiFabric
{
    /// <summary>
    /// Besides reading projects, this also creates and updates datasets. In UpdateAsync, id is the
    /// dataset id and projectId the owning project. All four arguments are strings, so the compiler
    /// does not check their order.
    /// </summary>
    public interface IProjectApiResource
    {
        /// <summary>
        /// Returns a task that will resolve into the project with the id {projectId}.
        /// </summary>
        Task<Project> GetAsync(string projectId);

        /// <summary>
        /// Returns a task that will resolve into a collection of all projects.
        /// </summary>
        Task<EntityCollection<Project>> ListAsync();

        /// <summary>
        /// Returns a task that will resolve into the <c>DatasetReponse</c> of the dataset created with name {name}
        /// and description {description} in the project {projectId}.
        /// The dataset will be created in the same Azure Region as the project it is in.
        /// </summary> 
        Task<DatasetResponse> CreateAsync(string name, string description, string projectId);

        /// <summary>
        /// Returns a task that compiles into a <c>DatasetResponse</c> for the details of a dataset with  
        /// the id {id}, updated with name {name} and descriptions {description},while staying in the project {projectId}.
        /// </summary>
        Task<DatasetResponse> UpdateAsync(string id, string name, string description, string projectId);
    }
}
