/*
 * An obsolete document for skipped screenshots, still used by InitialMigration, which creates its
 * collection, and by Migration3, which moves its records into processed screenshots with IsSuccess
 * false and then empties the collection.
 */
using System;
using LiteDB;
using UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Helpers;

namespace UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Models
{
    [Obsolete]
    internal class DbSkippedScreenshot
    {
        public const string DbCollectionName = "skipped_screenshots";
        [BsonId]
        public ObjectId Id { get; set; }
        
        [BsonRef(DbScreenshot.DbCollectionName)]
        public DbScreenshot Screenshot { get; set; }

        public static ILiteCollection<DbSkippedScreenshot> GetCollection(ILiteDatabase database)
            => database.GetCollection<DbSkippedScreenshot>(DbCollectionName);
    }
}
