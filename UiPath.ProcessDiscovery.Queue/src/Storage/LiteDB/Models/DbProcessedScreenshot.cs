/*
 * A LiteDB document for a screenshot that has left processing, with its processed size and whether
 * processing succeeded.
 */
using LiteDB;
using UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Helpers;

namespace UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Models
{
    internal class DbProcessedScreenshot
    {
        public const string DbCollectionName = "processed_screenshots";
        [BsonId]
        public ObjectId Id { get; set; }
        
        [BsonRef(DbScreenshot.DbCollectionName)]
        public DbScreenshot Screenshot { get; set; }

        public long ProcessedSize { get; set; }

        /// <summary>
        /// Migration3 set this true for records already present and false for those moved from the
        /// skipped collection.
        /// </summary>
        public bool IsSuccess { get; set; }

        public static ILiteCollection<DbProcessedScreenshot> GetCollection(ILiteDatabase database)
            => database.GetCollection<DbProcessedScreenshot>(DbCollectionName);
    }
}
