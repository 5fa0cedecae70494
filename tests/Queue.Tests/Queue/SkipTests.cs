/*
 * Makes chosen items fail by putting a file where their folder under Processed would go, then
 * checks how skips are handled. Failed items move with their files to .skipped and leave Captured,
 * and a success between failures resets the count of failures in a row. With
 * MaxNumberOfConsecutiveFailedSteps at 2, two failures in a row write TooManyFilesSkipped to
 * errors.json and end the process, and with DeleteSkippedData the skipped files are removed.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Program.Tests.Queue
{
    /// <summary>Job 3: an item that fails goes to .skipped (or is deleted) and counts as skipped; too many in a row stop the queue.</summary>
    public class SkipTests
    {
        /// <summary>Makes the item fail: a file where its processing folder must be created.</summary>
        static void Block(QueueApp app, string id) =>
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(app.Folder, "Processed")).FullName, id), "");

        [Fact]
        public void Failing_items_go_to_skipped_and_a_success_between_them_resets_the_count()
        {
            // With a limit of 2, the sequence failure, success, failure never reaches two failures
            // in a row.
            using var app = new QueueApp(extraSettings: "\"TimeBeforeStartProcessing\":0,\"MaxNumberOfConsecutiveFailedSteps\":2,");
            app.Start();
            app.WaitFor(Path.Combine("Logs", "Logs.log"), "Queue started");
            Block(app, "000000001");
            Block(app, "000000003");
            app.Capture("000000001");
            // The pauses space the captures so the items arrive one after another in this order.
            Thread.Sleep(1000);
            app.Capture("000000002");
            Thread.Sleep(1000);
            app.Capture("000000003");

            var status = app.WaitFor("info.json", "\"SkippedScreenshotsCount\":2,");
            Assert.Contains("\"ProcessedScreenshotsCount\":1,", status);
            // Six more seconds give a wrongful stop time to happen before the process is checked.
            Thread.Sleep(6000);
            Assert.False(app.Process.HasExited, "stopped although a success came between the failures");
            Assert.Null(app.Read("errors.json"));
            var skipped = Path.Combine(app.Folder, ".skipped", "000000003");
            Assert.True(File.Exists(Path.Combine(skipped, "000000003.jpg")) && File.Exists(Path.Combine(skipped, "000000003.csv")));
            Assert.False(Directory.Exists(Path.Combine(app.Folder, "Captured", "000000003")));
        }

        [Fact]
        public void Too_many_failures_in_a_row_report_TooManyFilesSkipped_and_stop()
        {
            using var app = new QueueApp(extraSettings: "\"TimeBeforeStartProcessing\":0,\"MaxNumberOfConsecutiveFailedSteps\":2,\"DeleteSkippedData\":true,");
            // Both failing items exist before start and are an hour old, so nothing succeeds
            // between the two failures.
            foreach (var id in new[] { "000000001", "000000002" })
            {
                app.Capture(id, DateTime.UtcNow.AddHours(-1));
                Block(app, id);
            }
            app.Start();

            Assert.Contains("TooManyFilesSkipped", app.WaitFor("errors.json", "TooManyFilesSkipped"));
            Assert.True(app.Process.WaitForExit(20000));
            Assert.Contains("\"SkippedScreenshotsCount\":2,", app.Read("info.json"));
            Assert.Empty(Directory.GetDirectories(Path.Combine(app.Folder, "Captured")));
            Assert.False(Directory.Exists(Path.Combine(app.Folder, ".skipped", "000000001")));
        }
    }
}
