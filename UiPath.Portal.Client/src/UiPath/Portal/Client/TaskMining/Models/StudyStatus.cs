/*
 * Study state, which is either Created or Updated.
 */
namespace UiPath.Portal.Client.TaskMining.Models
{
    public enum StudyStatus
    {
        Created,
        Updated
    }
}
