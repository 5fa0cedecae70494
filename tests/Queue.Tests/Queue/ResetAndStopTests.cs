/*
 * Checks the app's shutdown paths on a live process. A reset, asked for by a reset.queue file or a
 * ResetQueue pipe message, deletes the restore database and the trigger file and exits with code
 * 0. A stop, by a StopQueue message or by the end of the parent shell, logs each queue stopping
 * before Application Exit. A reset that arrives during a stage waits for the processing loop to
 * end. The first two tests isolate the status pipe through StatusPipe.Isolate and connect a
 * StatusPipe before the start message.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.Queue
{
    /// <summary>Jobs 9 and 10: reset wipes the queue and exits; stop (pipe or parent's exit) stops every service and exits.</summary>
    public class ResetAndStopTests
    {
        /// <summary>
        /// The path is relative to the app's working folder, as QueueApp.Read and WaitFor expect.
        /// </summary>
        static readonly string Log = Path.Combine("Logs", "Logs.log");

        [Theory]
        [InlineData("file")]
        [InlineData("pipe")]
        public void ResetWipesTheQueueAndExits(string by)
        {
            using var tray = new Tray(); // the icon docks in a system tray, so the exit hides a shown icon
            using var app = StatusPipe.Isolate(new QueueApp());
            app.Env["DISPLAY"] = tray.Display;
            app.Start();
            using var pipe = new StatusPipe(app);
            // Waiting for the start message ensures the restore database exists before it is
            // checked, so the reset then has something to remove.
            app.WaitFor(Log, "Queue started.");
            Assert.True(File.Exists(Path.Combine(app.Folder, "DataToRestoreQueue.db")));

            if (by == "file")
                File.WriteAllText(Path.Combine(app.Folder, "reset.queue"), "");
            else
                pipe.Write(StatusPipe.Frame("{\"EventName\":\"ResetQueue\"}"));

            // The app gets 20 seconds to wipe and exit, and it must exit with code 0.
            Assert.True(app.Process.WaitForExit(20000));
            Assert.Equal(0, app.Process.ExitCode);
            Assert.Contains("Queue reset.", app.Read(Log));
            Assert.False(File.Exists(Path.Combine(app.Folder, "DataToRestoreQueue.db")));
            Assert.False(File.Exists(Path.Combine(app.Folder, "reset.queue")));
        }

        [Theory]
        [InlineData("pipe")]
        [InlineData("parent")]
        public void StopStopsEveryServiceAndExits(string by)
        {
            using var app = StatusPipe.Isolate(new QueueApp());
            // Under a shell, Process is the shell, so killing it orphans the app instead of
            // stopping it.
            app.UnderShell = by == "parent";
            app.Start();
            using var pipe = new StatusPipe(app);
            app.WaitFor(Log, "Queue started.");

            if (by == "pipe")
                pipe.Write(StatusPipe.Frame("{\"EventName\":\"StopQueue\"}"));
            else
                app.Process.Kill(); // the shell that started the app: the app is orphaned

            // WaitFor returns the log as it stands after 20 seconds, so the assertions below show
            // which message is missing.
            var log = app.WaitFor(Log, "Application Exit", 20);
            Assert.Contains(by == "pipe" ? "Received StopQueue message" : "Parent process stop detected", log);
            Assert.Contains("Done stopping processing queue", log);
            Assert.Contains("Done stopping transporting queue", log);
            Assert.Contains("Queue stopped.", log);
            Assert.Contains("Application Exit", log);
            Assert.True(pipe.ClosedWithin(10)); // the app ended (under a shell, Process is the shell)
            if (by == "pipe") Assert.True(app.Process.WaitForExit(10000) && app.Process.ExitCode == 0); // the pipe may close before the process ends
        }

        [Fact]
        public void A_reset_during_a_stage_waits_until_the_processing_loop_ends()
        {
            var example = JObject.Parse(File.ReadAllText(Path.Combine(QueueApp.RepositoryFolder, "example", "config-stages.json")));
            // A delay of 0 sends the item into the example config's stages as soon as it is found.
            using var app = new QueueApp(stagesJson: example["Stages"].ToString(Formatting.None), extraSettings: "\"TimeBeforeStartProcessing\":0,");
            var folder = Directory.CreateDirectory(Path.Combine(app.Folder, "Captured", "000000001")).FullName;
            using (var screenshot = new Bitmap(1600, 1000)) // text enough that the OCR stage takes seconds
            using (var graphics = Graphics.FromImage(screenshot))
            using (var font = new Font(FontFamily.GenericSansSerif, 20, GraphicsUnit.Pixel))
            {
                graphics.Clear(Color.White);
                for (var i = 0; i < 30; i++) graphics.DrawString($"Order {i} for Ana Lima, ana.lima{i}@acme.test", font, Brushes.Black, 20, 30 * i);
                screenshot.Save(Path.Combine(folder, "000000001.jpg"), ImageFormat.Jpeg);
            }
            // The csv is written by hand because the screenshot is drawn here rather than made by
            // Capture.
            File.WriteAllText(Path.Combine(folder, "000000001.csv"), "ClipboardContent\n\"x\"\n");
            app.Start();
            // The reset is written only once the log shows the screenshot inside its stages.
            app.WaitFor(Log, "Started processing screenshot", 120);

            File.WriteAllText(Path.Combine(app.Folder, "reset.queue"), "");

            var log = app.WaitFor(Log, "Application Exit");
            // A lower bound of 0 also fails when the stop message is missing, since IndexOf then
            // returns -1. The upper bound requires that message to come before the processing
            // queue's done message.
            Assert.InRange(log.IndexOf("Items processing stopped"), 0, log.IndexOf("Done stopping processing queue"));
        }
    }
}
