/*
 * Drives a real Queue App process through QueueApp and checks that captured actions become zips in
 * Ready, whether the scan at start finds them or they are written after start, and then reads
 * those zips back with the app's own readers. The tests wait on info.json counters and compare
 * file times rather than sleeping for fixed periods. The last test builds zips by hand to check
 * which csv headers the reader accepts.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using UiPath.TaskMining.Data;
using UiPath.TaskMining.Uploader.Core.Helpers;
using Xunit;

namespace Program.Tests.Queue
{
    /// <summary>Job 1: captured actions, found by the scan at start or by the file watcher, are packed into Ready zips.</summary>
    public class IntakeTests
    {
        /// <summary>
        /// Scanned is written before Start, so only the scan at start can find it. Watched is
        /// written only after the first item is processed, so only the watcher can pick it up.
        /// </summary>
        const string Scanned = "000000001";
        const string Watched = "2024_05_06_483F1DA9-9FCB-4A28-9429-87EEA7EABE4A_000000002";

        [Fact]
        public async Task Scanned_and_watched_actions_end_as_ready_zips_that_the_readers_accept()
        {
            // With TimeBeforeStartProcessing at 3 seconds, an action is packed only once it is at
            // least 3 seconds old; the watched zip's write time is checked against this.
            using var app = new QueueApp(extraSettings: "\"TimeBeforeStartProcessing\":3,");
            // An hour-old capture time is already past the delay, so the scanned action can be
            // packed right after start.
            app.Capture(Scanned, DateTime.UtcNow.AddHours(-1));
            app.Start();
            Assert.Contains("\"ProcessedScreenshotsCount\":1", app.WaitFor("info.json", "\"ProcessedScreenshotsCount\":1"));

            var captured = DateTime.UtcNow;
            app.Capture(Watched);
            var status = app.WaitFor("info.json", "\"ProcessedScreenshotsCount\":2");

            Assert.Contains("\"CapturedScreenshotsCount\":2", status);
            var ready = Path.Combine(app.Folder, "Ready");
            // The zip is named by the lower-cased id, which differs from the id itself only for
            // Watched, the id with upper-case letters.
            var watchedZip = Path.Combine(ready, Watched.ToLowerInvariant() + ".zip");
            Assert.True(File.GetLastWriteTimeUtc(watchedZip) >= captured.AddSeconds(3), "packed before TimeBeforeStartProcessing");
            Assert.False(Directory.Exists(Path.Combine(app.Folder, "Captured", Watched)));
            Assert.True(File.Exists(Path.Combine(app.Folder, "DataToRestoreQueue.db")));

            // The legacy reader takes user id and date from the csv's second line, so both zips
            // must yield user-7 and a 2024 date as Capture wrote them.
            var actions = new LegacyDatabaseSegment().EnumerateFiles(ready);
            Assert.Equal(2, actions.Count);
            Assert.All(actions.Values, x => Assert.Equal(("user-7", 2024), (x.Id.UserId, x.Id.Date.Year)));
            var entries = await new CapturedActionZipFile(watchedZip, false).LoadUploadEntriesAsync();
            // A packed action's upload entries are the screenshot and a nested zip; sorting the
            // extensions makes the check independent of entry order.
            Assert.Equal(new[] { ".jpg", ".zip" }, entries.Select(x => Path.GetExtension(x.Filename)).OrderBy(x => x));
        }

        [Fact]
        public void Actions_found_at_start_wait_the_rest_of_TimeBeforeStartProcessing_in_capture_order()
        {
            // With a 20-second delay, the 15-second-old action is due about 5 seconds after start
            // and the new one about 20 seconds after, so the older one is packed first.
            using var app = new QueueApp(extraSettings: "\"TimeBeforeStartProcessing\":20,");
            app.Capture("000000001", DateTime.UtcNow.AddSeconds(-15));
            var captured = DateTime.UtcNow;
            app.Capture("000000002", captured);
            app.Start();
            Assert.Contains("\"ProcessedScreenshotsCount\":2", app.WaitFor("info.json", "\"ProcessedScreenshotsCount\":2", 60));

            var older = File.GetLastWriteTimeUtc(Path.Combine(app.Folder, "Ready", "000000001.zip"));
            var newer = File.GetLastWriteTimeUtc(Path.Combine(app.Folder, "Ready", "000000002.zip"));
            Assert.True(older < newer, $"packed newest first: {older:T} {newer:T}");
            Assert.True(newer >= captured.AddSeconds(20), "packed before TimeBeforeStartProcessing");
        }

        [Fact]
        public void The_reader_skips_a_zip_whose_csv_header_is_short_or_undated()
        {
            var ready = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ready-" + Guid.NewGuid().ToString("N"))).FullName;
            // There are three headers: five fields ending in a date, only two fields, and five
            // fields whose last one is not a date. Only the first should be read.
            foreach (var (id, header) in new[] { ("000000001", "user-7,notepad,Untitled,Click,2024 05 06 10:11:12.345"), ("000000002", "user-7,notepad"), ("000000003", "user-7,notepad,Untitled,Click,today") })
            {
                using var archive = new ZipArchive(File.Create(Path.Combine(ready, id + ".zip")), ZipArchiveMode.Create);
                using var writer = new StreamWriter(archive.CreateEntry(id + ".csv").Open());
                writer.Write("sep=,\n" + header + "\n");
            }

            var actions = new LegacyDatabaseSegment().EnumerateFiles(ready);
            // The folder is deleted before the assertion, so a failing check still leaves no temp
            // folder behind.
            Directory.Delete(ready, true);
            Assert.Equal(new[] { "000000001" }, actions.Keys.Select(Path.GetFileNameWithoutExtension));
        }
    }
}
