/*
 * The central screenshot document that the other screenshot collections reference by id.
 * InitialMigration puts a unique index on ScreenshotId, so no two documents can share a value.
 */
using System;
using LiteDB;
using UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Helpers;

namespace UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Models
{
    public class DbScreenshot
    {
        public const string DbCollectionName = "screenshots";
        [BsonId]
        public ObjectId Id { get; set; }
        
        public string ScreenshotId { get; set; }
        
        /// <summary>
        /// LiteDB stores this as a date; DatabaseContext sets UtcDate, so it is read back as UTC.
        /// </summary>
        public DateTime Captured { get; set; }

        public static ILiteCollection<DbScreenshot> GetCollection(ILiteDatabase database)
            => database.GetCollection<DbScreenshot>(DbCollectionName);
    }
}
