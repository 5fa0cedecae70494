using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Program.Tests.Queue
{
    /// <summary>Job 4: upload type none keeps the zips in Ready and reports uploading as disabled (the tray item follows it).</summary>
    public class UploadNoneTests
    {
        [Fact]
        public void Zips_stay_in_ready_and_uploading_is_disabled()
        {
            using var app = new QueueApp(extraSettings: "\"TimeBeforeStartProcessing\":0,");
            app.Capture("000000001", DateTime.UtcNow.AddHours(-1));
            app.Start();

            var status = app.WaitFor("info.json", "\"ProcessedScreenshotsCount\":1");
            Assert.Contains("\"UploadingProgress\":{\"CurrentState\":6,", status);
            Thread.Sleep(2000);
            Assert.True(File.Exists(Path.Combine(app.Folder, "Ready", "000000001.zip")));
            Assert.Contains("\"UploadedScreenshotsCount\":0", app.Read("info.json"));
        }
    }
}
