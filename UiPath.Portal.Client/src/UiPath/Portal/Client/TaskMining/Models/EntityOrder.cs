/*
 * Sort instruction for an EntityQuery: the property to order by and the direction.
 */
namespace UiPath.Portal.Client.TaskMining.Models
{
    public class EntityOrder
    {
        public string Property { get; set; }

        public EntityOrderDirection Direction { get; set; }
    }
}
