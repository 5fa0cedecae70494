/*
 * A LiteDB document recording one applied migration by its Key and the time it was applied.
 * MigrationRunner inserts one per migration it runs, and InitialMigration indexes Key.
 */
using System;
using System.Collections.Generic;
using LiteDB;

namespace UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Models
{
    internal class DbMigration
    {
        public const string DbCollectionName = "migrations";
        /// <summary>
        /// An ObjectId that LiteDB assigns on insert.
        /// </summary>
        [BsonId]
        public ObjectId Id { get; set; }
        
        public string Key { get; set; }

        public DateTime Applied { get; set; }

        public static ILiteCollection<DbMigration> GetCollection(ILiteDatabase database)
            => database.GetCollection<DbMigration>(DbCollectionName);
    }
}
