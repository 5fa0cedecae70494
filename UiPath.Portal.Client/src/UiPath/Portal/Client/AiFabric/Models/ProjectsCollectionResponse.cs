/*
 * Response envelope whose data is one page of projects.
 */
namespace UiPath.Portal.Client.AiFabric.Models
{
    public class ProjectsCollectionResponse : AifResponse<EntityCollection<Project>>
    {
    }
}
