/*
 * Read-only pair of a typed storage reference and a string key, fixed at construction.
 */
using System.Collections.Generic;

namespace UiPath.ProcessDiscovery.Queue.Storage
{
    public class Stage
    {
        public readonly QueueStorageEntityRef<Stage> EntityRef;
        public readonly string Key;

        /// <summary>
        /// Stores both arguments unchanged and does no null check.
        /// </summary>
        public Stage(QueueStorageEntityRef<Stage> entityRef, string key)
        {
            EntityRef = entityRef;
            Key = key;
        }
    }
}
