/*
 * The version 2 migration, which adds pre- and post-processing stages. It inserts a ".before"
 * stage and renames an existing "zip" stage to ".after", or inserts ".after" when there is none.
 * It then puts ".before" first in StagesDone for every non-processed screenshot that already had a
 * stage done.
 */
using System.Diagnostics.CodeAnalysis;
using LiteDB;
using UiPath.ProcessDiscovery.Queue.Helpers;
using UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Models;

namespace UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Migrations
{
    [ExcludeFromCodeCoverage]
    public class Migration1 : IMigration
    {
        public int Version { get; } = 2;

        public string Key { get; } = "12/30/2020_PrePostProcessingStages";

        public void Execute(ILiteDatabase database)
        {
            var stages = DbStage.GetCollection(database);
            var preProcessingStage = new DbStage
            {
                Name = ".before"
            };
            // Insert gives preProcessingStage its ObjectId, which is needed before it can be added
            // below as a reference.
            stages.Insert(preProcessingStage);
            // Renaming keeps the stage's Id, so every StagesDone reference that pointed to "zip"
            // now resolves to ".after".
            var zipStage = stages.FindOne(stage => stage.Name == "zip");
            if (zipStage != null)
            {
                zipStage.Name = ".after";
                stages.Update(zipStage);
            }
            else
            {
                stages.Insert(new DbStage
                {
                    Name = ".after"
                });
            }

            // Include loads the referenced stage documents, so the lists hold full stages before
            // they are edited and written back.
            var nonProcessed = DbNonProcessedScreenshot.GetCollection(database).Include(screenshot => screenshot.StagesDone);
            var toUpdate = nonProcessed.FindAll();
            foreach (var screenshot in toUpdate)
            {
                // Screenshots with no stages done are left as they are. Example: [zip] becomes
                // [.before, .after] after the rename, while [] stays [].
                if (screenshot.StagesDone.Count > 0)
                {
                    screenshot.StagesDone.Insert(0, preProcessingStage);
                    nonProcessed.Update(screenshot);
                }
            }
        }
    }
}
