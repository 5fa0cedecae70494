/*
 * The version 1 migration, which sets up the starting collections and indexes. For each collection
 * it inserts an empty document and deletes it at once, which makes LiteDB create the collection
 * and leaves it empty. Indexes are ensured on migration Key, on screenshot ScreenshotId (unique)
 * and on stage Name. The other three screenshot collections get no index here.
 */
using System.Diagnostics.CodeAnalysis;
using LiteDB;
using UiPath.ProcessDiscovery.Queue.Helpers;
using UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Models;

namespace UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Migrations
{
    [ExcludeFromCodeCoverage]
    public class InitialMigration : IMigration
    {
        public int Version { get; } = 1;

        /// <summary>
        /// MigrationRunner stores this key in the migrations collection once this migration has
        /// run.
        /// </summary>
        public string Key { get; } = "09/30/2020_DB_Init";

        public void Execute(ILiteDatabase database)
        {
            var migrations = DbMigration.GetCollection(database);
            migrations.EnsureIndex(x => x.Key);
            // Insert creates the collection. The returned id is then used to delete the
            // placeholder document again.
            var migrationId = migrations.Insert(new DbMigration());
            migrations.Delete(migrationId);
            
            var screenshots = DbScreenshot.GetCollection(database);
            // With a unique index, inserting a second screenshot whose ScreenshotId is already
            // present throws. The placeholder is deleted before any real screenshot is stored, so
            // it cannot clash.
            screenshots.EnsureIndex(x => x.ScreenshotId, unique: true);
            var screenshotId = screenshots.Insert(new DbScreenshot());
            screenshots.Delete(screenshotId);
            
            // These screenshot collections are created without any index.
            var nonProcessedScreenshots = DbNonProcessedScreenshot.GetCollection(database);
            var nonProcessedScreenshotId = nonProcessedScreenshots.Insert(new DbNonProcessedScreenshot());
            nonProcessedScreenshots.Delete(nonProcessedScreenshotId);

            var processedScreenshots = DbProcessedScreenshot.GetCollection(database);
            var processedScreenshotId = processedScreenshots.Insert(new DbProcessedScreenshot());
            processedScreenshots.Delete(processedScreenshotId);

            var skippedScreenshots = DbSkippedScreenshot.GetCollection(database);
            var skippedScreenshotId = skippedScreenshots.Insert(new DbSkippedScreenshot());
            skippedScreenshots.Delete(skippedScreenshotId);

            var stages = DbStage.GetCollection(database);
            // A plain, non-unique index, so two stages may share a name.
            stages.EnsureIndex(x => x.Name);
            var stageId = stages.Insert(new DbStage());
            stages.Delete(stageId);
        }
    }
}
