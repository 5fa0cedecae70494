/*
 * The version 3 migration. It creates the transported screenshots collection with the
 * insert-then-delete placeholder, then adds one transported record for every processed screenshot,
 * pointing at the same screenshot document.
 */
using System.Diagnostics.CodeAnalysis;
using LiteDB;
using UiPath.ProcessDiscovery.Queue.Helpers;
using UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Models;

namespace UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Migrations
{
    [ExcludeFromCodeCoverage]
    public class Migration2 : IMigration
    {
        public int Version { get; } = 3;

        public string Key { get; } = "01/05/2020_TransportedScreenshots";

        public void Execute(ILiteDatabase database)
        {
            var transported = DbTransportedScreenshot.GetCollection(database);
            var transportedScreenshotId = transported.Insert(new DbTransportedScreenshot());
            transported.Delete(transportedScreenshotId);

            // Include loads the referenced screenshot document for each processed record before it
            // is copied.
            var processed = DbProcessedScreenshot.GetCollection(database).Include(screenshot => screenshot.Screenshot);
            var toUpdate = processed.FindAll();
            foreach (var screenshot in toUpdate)
            {
                // Records inserted here keep IsSuccess at its default of false; Migration3 later
                // sets it to true for every transported record.
                transported.Insert(new DbTransportedScreenshot
                {
                    Screenshot = screenshot.Screenshot
                });
            }
        }
    }
}
