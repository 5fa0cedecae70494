/*
 * Sort order for entities, either ascending or descending.
 */
namespace UiPath.Portal.Client.TaskMining.Models
{
    public enum EntityOrderDirection
    {
        Ascending,
        Descending
    }
}
