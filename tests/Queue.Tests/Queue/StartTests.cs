using System.IO;
using Xunit;

namespace Program.Tests.Queue
{
    public class StartTests
    {
        [Fact]
        public void StartsConfiguredAndWritesItsStatus()
        {
            using var app = new QueueApp().Start();

            Assert.Contains("{\"IsQueueConfigured\":true}", app.WaitFor("Initialization_result.queue", "IsQueueConfigured"));
            Assert.Contains("Queue started", app.WaitFor(Path.Combine("Logs", "Logs.log"), "Queue started"));
            Assert.NotNull(app.WaitFor("info.json", "{"));
        }

        [Fact]
        public void MissingConfigurationIsReported()
        {
            using var app = new QueueApp().Start("missing.json");

            var status = app.WaitFor("Initialization_result.queue", "ConfigurationFileNotFound");
            Assert.Contains("\"IsQueueConfigured\":false", status);
            Assert.Contains("ConfigurationFileNotFound", status);
        }
    }
}
