/*
 * A LiteDB document for a screenshot still moving through the queue: a reference to its
 * screenshots document and the stages already done, stored as references into the stages
 * collection.
 */
using System.Collections;
using System.Collections.Generic;
using LiteDB;
using UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Helpers;

namespace UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Models
{
    internal class DbNonProcessedScreenshot
    {
        public const string DbCollectionName = "nonprocessed_screenshots";
        [BsonId]
        public ObjectId Id { get; set; }
        
        /// <summary>
        /// Stored as a reference into the screenshots collection; loading the full document needs
        /// Include.
        /// </summary>
        [BsonRef(DbScreenshot.DbCollectionName)]
        public DbScreenshot Screenshot { get; set; }

        /// <summary>
        /// Starts empty, so a new document has no stages done. Migration1 puts ".before" first in
        /// lists that are not empty.
        /// </summary>
        [BsonRef(DbStage.DbCollectionName)]
        public IList<DbStage> StagesDone { get; set; } = new List<DbStage>();

        public static ILiteCollection<DbNonProcessedScreenshot> GetCollection(ILiteDatabase database)
            => database.GetCollection<DbNonProcessedScreenshot>(DbCollectionName);
    }
}
