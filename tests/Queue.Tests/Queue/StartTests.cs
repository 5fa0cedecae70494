using Xunit;

namespace Program.Tests.Queue
{
    public class StartTests
    {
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
