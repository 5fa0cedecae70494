/*
 * Starts two Queue App processes on the same folder and reads Initialization_result.queue to see
 * whether the second was accepted or refused with AnotherInstanceDetected, depending on
 * AllowMultiInstances.
 */
using System.IO;
using Xunit;

namespace Program.Tests.Queue
{
    /// <summary>Job 12: a second Queue App on the same working folder is refused unless AllowMultiInstances.</summary>
    public class SingleInstanceTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ASecondInstanceOnTheSameFolder(bool allowMultiInstances)
        {
            using var app = new QueueApp(extraSettings: $"\"AllowMultiInstances\":{(allowMultiInstances ? "true" : "false")},").Start();
            // Start replaces Process, so the first process is kept here to check that it stays
            // alive and to kill it at the end.
            var first = app.Process;
            try
            {
                app.WaitFor(Path.Combine("Logs", "Logs.log"), "Queue started.");
                // Deleting the first instance's result means the wait sees only what the second
                // instance writes.
                File.Delete(Path.Combine(app.Folder, "Initialization_result.queue"));
                app.Start();

                var status = app.WaitFor("Initialization_result.queue", "IsQueueConfigured");
                if (allowMultiInstances)
                {
                    Assert.Contains("{\"IsQueueConfigured\":true}", status);
                    Assert.False(app.Process.HasExited);
                }
                else
                {
                    Assert.Contains("\"CodeDescription\":\"AnotherInstanceDetected\"", status);
                    Assert.True(app.Process.WaitForExit(20000));
                }
                Assert.False(first.HasExited);
            }
            finally
            {
                // QueueApp.Dispose kills only the latest Process, so the first process is killed
                // here.
                first.Kill();
            }
        }
    }
}
