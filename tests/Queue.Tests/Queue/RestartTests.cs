/*
 * Checks that the queue resumes work recorded in DataToRestoreQueue.db. One test kills the app
 * with one item processed and one still waiting, then restarts it with scanning off and an nsf
 * share, so both items can only come from the database. The other test writes a version-1 LiteDB
 * database by hand and expects migration to version 4, with the unprocessed item packed into
 * Ready.
 */
using System;
using System.IO;
using LiteDB;
using Xunit;

namespace Program.Tests.Queue
{
    /// <summary>Job 2: a stopped queue takes up again, from DataToRestoreQueue.db, what it had not processed or transported.</summary>
    public class RestartTests
    {
        [Fact]
        public void Items_not_processed_or_not_transported_are_taken_up_after_a_kill()
        {
            // A 60-second delay keeps the fresh 000000002 waiting while the hour-old 000000001 is
            // processed, so the kill catches one item in each state.
            using var app = new QueueApp(extraSettings: "\"TimeBeforeStartProcessing\":60,");
            app.Capture("000000001", DateTime.UtcNow.AddHours(-1));
            app.Capture("000000002");
            app.Start();
            // Both waits are needed: the log line means the second item has been recorded, and the
            // counter means the first has been processed.
            app.WaitFor(Path.Combine("Logs", "Logs.log"), "Added a new 000000002");
            app.WaitFor("info.json", "\"ProcessedScreenshotsCount\":1");
            app.Kill();

            var share = Directory.CreateDirectory(Path.Combine(app.Folder, "share")).FullName;
            var config = Path.Combine(app.Folder, "config.json");
            // Replace only works on the exact text QueueApp wrote. Scanning off means items can
            // come back only from the database, and the zero delay and the share let both items be
            // uploaded.
            File.WriteAllText(config, File.ReadAllText(config)
                .Replace("\"TimeBeforeStartProcessing\":60,", "\"TimeBeforeStartProcessing\":0,\"ScanScreenshotsFolder\":false,")
                .Replace("{\"UploadType\":\"none\"}", NsfUploadTests.Upload(share)));
            app.Start();

            Assert.Contains("\"UploadedScreenshotsCount\":2", app.WaitFor("info.json", "\"UploadedScreenshotsCount\":2"));
            Assert.True(File.Exists(Path.Combine(share, "p1", "user1", "000000001.zip")));
            Assert.True(File.Exists(Path.Combine(share, "p1", "user1", "000000002.zip")));
        }

        [Fact]
        public void An_old_database_is_migrated_and_its_unprocessed_item_resumed()
        {
            using var app = new QueueApp(extraSettings: "\"TimeBeforeStartProcessing\":0,\"ScanScreenshotsFolder\":false,");
            app.Capture("000000001");
            // The using block closes the database before the app opens the same file.
            using (var db = new LiteDatabase(Path.Combine(app.Folder, "DataToRestoreQueue.db")))
            {
                // UserVersion 1 makes the app run its migrations starting from version 1.
                db.UserVersion = 1;
                var screenshots = db.GetCollection("screenshots");
                // Each item refers to its screenshot document by a $id and $ref pair, which is the
                // form LiteDB uses for a DbRef.
                BsonDocument Screenshot(string id) => new BsonDocument
                {
                    ["$id"] = screenshots.Insert(new BsonDocument { ["ScreenshotId"] = id, ["Captured"] = DateTime.UtcNow.AddHours(-1) }),
                    ["$ref"] = "screenshots"
                };
                db.GetCollection("stages").Insert(new BsonDocument { ["Name"] = "zip" });
                // Only 000000001 has a captured folder and is unprocessed, so it is the item that
                // gets packed. 000000002 already counts as processed and 000000003 as skipped.
                db.GetCollection("nonprocessed_screenshots").Insert(new BsonDocument { ["Screenshot"] = Screenshot("000000001"), ["StagesDone"] = new BsonArray() });
                db.GetCollection("processed_screenshots").Insert(new BsonDocument { ["Screenshot"] = Screenshot("000000002"), ["ProcessedSize"] = 10L });
                db.GetCollection("skipped_screenshots").Insert(new BsonDocument { ["Screenshot"] = Screenshot("000000003") });
            }

            app.Start();

            var status = app.WaitFor("info.json", "\"ProcessedScreenshotsCount\":2");
            Assert.Contains("\"CapturedScreenshotsCount\":3", status);
            // The restored items add to the resumed one: 3 captured, 2 processed and 1 skipped.
            Assert.Contains("\"ProcessedScreenshotsCount\":2,\"SkippedScreenshotsCount\":1", status);
            Assert.Contains("\"UploadedScreenshotsCount\":1", status);
            var log = app.Read(Path.Combine("Logs", "Logs.log"));
            Assert.Contains("Migrations started. Database version: '1'", log);
            Assert.Contains("Migrations done. Database version: '4'", log);
            Assert.True(File.Exists(Path.Combine(app.Folder, "Ready", "000000001.zip")));
        }
    }
}
