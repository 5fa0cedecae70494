/*
 * Runs the Queue App with the nsf upload type, pointed at a temp folder for each test, and checks
 * what lands there. The zip moves from Ready to p1/user1 under the share, and only telemetry named
 * for project p1 is copied. A failed copy leaves the zip in Ready. A missing intermittent share
 * raises an alert that clears once the folder appears. Dispose removes the share after each test.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Xunit;

namespace Program.Tests.Queue
{
    /// <summary>Job 5: upload type nsf copies each Ready zip and the telemetry to a shared folder (here a local one).</summary>
    public sealed class NsfUploadTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        readonly string _share = Path.Combine(Path.GetTempPath(), "share-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Builds the DataUpload section. JsonConvert.ToString quotes and escapes the path and
        /// writes the flag as JSON true or false. RestartTests reuses this method.
        /// </summary>
        internal static string Upload(string share, bool intermittent = false) =>
            "{\"UploadType\":\"nsf\",\"Configuration\":{\"SharedFolderPath\":" + JsonConvert.ToString(share) +
            ",\"SharedFolderIntermittentAccess\":" + JsonConvert.ToString(intermittent) + "}}";

        QueueApp NewApp(bool intermittent = false) =>
            new QueueApp(Upload(_share, intermittent), extraSettings: "\"TimeBeforeStartProcessing\":0,");

        public void Dispose()
        {
            if (Directory.Exists(_share)) Directory.Delete(_share, true);
        }

        [Fact]
        public void Ready_zips_and_telemetry_are_copied_to_the_share()
        {
            Directory.CreateDirectory(_share);
            using var app = NewApp();
            app.Capture("000000001", DateTime.UtcNow.AddHours(-1));
            var telemetry = Directory.CreateDirectory(Path.Combine(app.Folder, ".telemetry")).FullName;
            // Only p1_000.recorder starts with the project id p1 from config.json, so
            // other_000.recorder must not be copied.
            File.WriteAllText(Path.Combine(telemetry, "p1_000.recorder"), "{}");
            File.WriteAllText(Path.Combine(telemetry, "other_000.recorder"), "{}");
            app.Start();

            Assert.Contains("\"UploadedScreenshotsCount\":1", app.WaitFor("info.json", "\"UploadedScreenshotsCount\":1"));
            var target = Path.Combine(_share, "p1", "user1");
            Assert.True(File.Exists(Path.Combine(target, "000000001.zip")));
            Assert.False(File.Exists(Path.Combine(app.Folder, "Ready", "000000001.zip")));
            Assert.True(File.Exists(Path.Combine(target, ".telemetry", "p1_000.recorder")));
            Assert.False(File.Exists(Path.Combine(target, ".telemetry", "other_000.recorder")));
            // Next to the copied telemetry, exactly one .queue file must appear in the share's
            // telemetry folder.
            Assert.Single(Directory.GetFiles(Path.Combine(target, ".telemetry"), "*.queue"));
        }

        [Fact]
        public void A_zip_that_fails_its_upload_stays_in_Ready()
        {
            // folders where the copy must go (Mono copies a file into a folder of the target's name, hence two)
            Directory.CreateDirectory(Path.Combine(_share, "p1", "user1", "000000001.zip", "000000001.zip"));
            // The folders at the zip's target path make the copy fail, so the log must report the
            // item as skipped for transport.
            using var app = NewApp();
            app.Capture("000000001", DateTime.UtcNow.AddHours(-1));
            app.Start();

            app.WaitFor(Path.Combine("Logs", "Logs.log"), "marked as skipped transporting");
            Assert.True(File.Exists(Path.Combine(app.Folder, "Ready", "000000001.zip")));
        }

        [Fact]
        public void An_intermittent_share_raises_an_alert_and_is_retried()
        {
            // The share is not created before start, so the first attempts fail and raise AQU0001.
            // Creating the share afterwards lets a retry succeed and the alert be dismissed.
            using var app = NewApp(true);
            app.Capture("000000001", DateTime.UtcNow.AddHours(-1));
            app.Start();

            var log = Path.Combine("Logs", "Logs.log");
            Assert.Contains("AQU0001(AiCenterStorageNotAccessible)", app.WaitFor(log, "Queue alert AQU"));
            Directory.CreateDirectory(_share);

            Assert.Contains("\"UploadedScreenshotsCount\":1", app.WaitFor("info.json", "\"UploadedScreenshotsCount\":1"));
            Assert.True(File.Exists(Path.Combine(_share, "p1", "user1", "000000001.zip")));
            Assert.Contains("Queue alert AQU0001 dismissed", app.Read(log));
        }
    }
}
