/*
 * A LiteDB document recording a screenshot that reached transporting, and whether that succeeded.
 * Migration2 created it, and Migration3 set IsSuccess for every existing record.
 */
using LiteDB;

namespace UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Models
{
    public class DbTransportedScreenshot
    {
        public const string DbCollectionName = "transported_screenshots";
        [BsonId]
        public ObjectId Id { get; set; }
        
        [BsonRef(DbScreenshot.DbCollectionName)]
        public DbScreenshot Screenshot { get; set; }

        /// <summary>
        /// False is the default for new documents until code sets it.
        /// </summary>
        public bool IsSuccess { get; set; }

        public static ILiteCollection<DbTransportedScreenshot> GetCollection(ILiteDatabase database)
            => database.GetCollection<DbTransportedScreenshot>(DbCollectionName);
    }
}
