/*
 * Checks the Initialization_result.queue status the queue app writes at start: a configuration
 * path that does not exist is reported as not configured, and a run without the recorder settings
 * option still ends configured.
 */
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

        [Fact]
        public void Without_the_recorder_settings_option_the_working_folder_s_Settings_is_read()
        {
            using var app = new QueueApp().Start(withRecorderSettings: false);

            // The ?? fallback means a null from WaitFor fails the assertion with a message naming
            // the file, instead of passing null into Assert.Contains.
            Assert.Contains("\"IsQueueConfigured\":true", app.WaitFor("Initialization_result.queue", "IsQueueConfigured") ?? "no Initialization_result.queue");
        }
    }
}
