using System.Diagnostics;
using System.IO;
using Xunit;

namespace Program.Tests.Queue
{
    /// <summary>Job 11: when the usage monitor can't start, the ThrottlingDisabled alert is reported and throttling is off.</summary>
    public class ThrottlingTests
    {
        [Fact]
        public void ThrottlingIsDisabledWhenTheUsageMonitorCannotStart()
        {
            // an X server without the screen saver extension gives no time since the last input
            using var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -extension MIT-SCREEN-SAVER -screen 0 640x480x24")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            try
            {
                using var app = StatusPipe.Isolate(new QueueApp());
                app.Env["DISPLAY"] = ":" + xvfb.StandardOutput.ReadLine();
                app.Start();
                using var pipe = new StatusPipe(app);

                Assert.Contains("\"CodeDescription\":\"ThrottlingDisabled\"", pipe.WaitFor("ThrottlingDisabled"));
                var log = app.WaitFor(Path.Combine("Logs", "Logs.log"), "Queue started.");
                Assert.Contains("Throttling disabled", log);
                Assert.Contains("Queue started.", log);
            }
            finally
            {
                xvfb.Kill();
            }
        }
    }
}
