/*
 * A document naming one queue stage. Non-processed screenshots refer to stages by id in
 * StagesDone, and InitialMigration indexes Name without making it unique.
 */
using LiteDB;

namespace UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Models
{
    internal class DbStage
    {
        public const string DbCollectionName = "stages";
        [BsonId]
        public ObjectId Id { get; set; }
        
        public string Name { get; set; }

        public static ILiteCollection<DbStage> GetCollection(ILiteDatabase database)
            => database.GetCollection<DbStage>(DbCollectionName);
    }
}
