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
            var getSkipped = DbSkippedScreenshot.GetCollection(database);
            var getProcessed = DbProcessedScreenshot.GetCollection(database);
            var getTransported = DbTransportedScreenshot.GetCollection(database);
            
            getProcessed.UpdateMany(screenshot => new DbProcessedScreenshot
            {
                Id = screenshot.Id,
                Screenshot = screenshot.Screenshot,
                IsSuccess = true,
                ProcessedSize = screenshot.ProcessedSize,
            }, screenshot => true);

            getProcessed.InsertBulk(getSkipped.FindAll().Select(screenshot => new DbProcessedScreenshot
            {
                Screenshot = screenshot.Screenshot,
                IsSuccess = false,
                ProcessedSize = 0
            }));
            
            getSkipped.DeleteAll();
            
            getTransported.UpdateMany(screenshot => new DbTransportedScreenshot
            {
                Id = screenshot.Id,
                Screenshot = screenshot.Screenshot,
                IsSuccess = true
            }, screenshot => true);
        }
    }
}
