using System.IO;
using Xunit;

namespace Program.Tests.Queue
{
    /// <summary>Job 13: the recorder's Settings file gives the API token and is read again when it changes.</summary>
    public class ApiTokenTests
    {
        [Fact]
        public void TheTokenIsReadAgainWhenTheSettingsFileChanges()
        {
            using var app = new QueueApp().Start();
            var log = Path.Combine("Logs", "Logs.log");
            app.WaitFor(log, "Queue started.");
            Assert.Equal(1, StatusPipeTests.Count(app.Read(log), "The token has been changed"));

            File.WriteAllText(Path.Combine(app.Folder, "Settings"), "{\"access_token\":\"token-1\",\"proxy\":{\"isEnabled\":false}}");
            Assert.Contains("New token is the same as previous", app.WaitFor(log, "New token is the same as previous", 20));
        }
    }
}
