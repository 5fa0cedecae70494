/*
 * The version 4 migration, which folds skipped screenshots into processed ones using a success
 * flag. It marks every existing processed and transported record with IsSuccess true. It then
 * turns each skipped record into a processed record with IsSuccess false and ProcessedSize 0, and
 * empties the skipped collection.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using LiteDB;
using UiPath.ProcessDiscovery.Queue.Helpers;
using UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Models;

namespace UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Migrations
{
    [ExcludeFromCodeCoverage]
    public class Migration3 : IMigration
    {
        public int Version { get; } = 4;

        public string Key { get; } = "02/04/2020_ProcessingTransportingResultStatusScreenshots";

        public void Execute(ILiteDatabase database)
        {
            var skipped = DbSkippedScreenshot.GetCollection(database);
            var processed = DbProcessedScreenshot.GetCollection(database);
            var transported = DbTransportedScreenshot.GetCollection(database);
            
            // Runs before InsertBulk, so only records that already existed are marked successful;
            // the rows moved from skipped keep IsSuccess false.
            processed.UpdateMany(screenshot => new DbProcessedScreenshot
            {
                Id = screenshot.Id,
                Screenshot = screenshot.Screenshot,
                IsSuccess = true,
                ProcessedSize = screenshot.ProcessedSize,
            }, screenshot => true);

            // Example: 3 processed and 2 skipped records end as 3 successful plus 2 failed
            // processed records, and no skipped records.
            processed.InsertBulk(skipped.FindAll().Select(screenshot => new DbProcessedScreenshot
            {
                Screenshot = screenshot.Screenshot,
                IsSuccess = false,
                ProcessedSize = 0
            }));
            
            // Deleted only after the copy, and inside MigrationRunner's transaction, so a failure
            // leaves both collections as they were.
            skipped.DeleteAll();
            
            // This also marks successful every transported record that Migration2 created for
            // processed screenshots.
            transported.UpdateMany(screenshot => new DbTransportedScreenshot
            {
                Id = screenshot.Id,
                Screenshot = screenshot.Screenshot,
                IsSuccess = true
            }, screenshot => true);
        }
    }
}
