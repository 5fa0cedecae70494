/*
 * One page of entities with the query behind it and a separate TotalCount; Items starts as an
 * empty list, not null.
 */
using System.Collections.Generic;

namespace UiPath.Portal.Client.TaskMining.Models
{
    public class EntitySet<T>
    {
        public EntitySet()
        {
            this.Items = new List<T>();
        }

        public EntityQuery Query { get; set; }

        public List<T> Items { get; set; }

        public int TotalCount { get; set; }
    }
}
