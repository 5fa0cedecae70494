/*
 * Starts the queue app with its default setup and checks the status files it writes: the
 * initialization result, info.json with zero captured screenshots, the settings log line, and
 * exactly one telemetry file holding the settings, a screenshot index of 0 and a queue version.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.Queue
{
    /// <summary>Job 6: the status files in the working folder and the settings telemetry file in .telemetry.</summary>
    public class StatusFilesTests
    {
        [Fact]
        public void Initialization_info_and_settings_telemetry_are_written()
        {
            using var app = new QueueApp().Start();

            Assert.Contains("{\"IsQueueConfigured\":true}", app.WaitFor("Initialization_result.queue", "IsQueueConfigured"));
            var info = JObject.Parse(app.WaitFor("info.json", "}"));
            Assert.Equal(0, (int)info["CapturedScreenshotsCount"]);
            // The settings log line is awaited before .telemetry is listed; Assert.Single below
            // then fails if that folder holds no .queue file or more than one.
            app.WaitFor(Path.Combine("Logs", "Logs.log"), "Added a new QueueSettingsStatus log");

            var telemetry = Directory.GetFiles(Path.Combine(app.Folder, ".telemetry"), "*.queue");
            var settings = JObject.Parse(File.ReadAllText(Assert.Single(telemetry)));
            Assert.Equal("p1", (string)settings["Settings"]["ProjectId"]);
            Assert.Equal(0, (int)settings["ScreenshotIndex"]);
            Assert.NotNull(settings["QueueVersion"]);
        }
    }
}
