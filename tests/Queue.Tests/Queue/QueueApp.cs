using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Program.Tests.Queue
{
    /// <summary>The Queue App started as README starts it (mono, under the test run's X display) on a temp working folder.</summary>
    public sealed class QueueApp : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "queue-" + Guid.NewGuid().ToString("N"));
        public Process Process { get; private set; }

        public QueueApp(string uploadJson = "{\"UploadType\":\"none\"}", string stagesJson = "[]", string extraSettings = "")
        {
            Directory.CreateDirectory(Path.Combine(Folder, "Captured"));
            File.WriteAllText(Path.Combine(Folder, "Settings"), "{\"access_token\":\"token-1\",\"proxy\":{\"isEnabled\":false}}");
            File.WriteAllText(Path.Combine(Folder, "config.json"),
                "{\"Version\":3,\"ProjectId\":\"p1\",\"UserId\":\"user1\",\"BaseFolder\":" + JValue(Folder) + ",\"WorkingFolder\":null," +
                "\"LogsFolder\":\"Logs\",\"ScanScreenshotsFolder\":true," + extraSettings + "\"Stages\":" + stagesJson +
                ",\"DataUpload\":" + uploadJson + "}");
        }

        static string JValue(string s) => new JValue(s).ToString(Newtonsoft.Json.Formatting.None);

        public QueueApp Start(string config = "config.json")
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TaskMining.Queue.App.exe");
            var info = new ProcessStartInfo("mono", $"\"{exe}\" -d \"{Folder}\" -r \"{Path.Combine(Folder, "Settings")}\" -c \"{config}\"")
            {
                UseShellExecute = false,
                WorkingDirectory = Folder,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process = System.Diagnostics.Process.Start(info);
            return this;
        }

        public string Read(string relative) => File.Exists(Path.Combine(Folder, relative))
            ? File.ReadAllText(Path.Combine(Folder, relative)) : null;

        /// <summary>Waits until the file holds the text (or the process ends), returns the file's text.</summary>
        public string WaitFor(string relative, string text, int seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            string content = null;
            while (DateTime.UtcNow < until)
            {
                try { content = Read(relative); } catch (IOException) { }
                if (content != null && content.Contains(text)) return content;
                if (Process.HasExited && DateTime.UtcNow > until.AddSeconds(-seconds + 5)) { Thread.Sleep(500); content = Read(relative); break; }
                Thread.Sleep(250);
            }
            return content;
        }

        public void Dispose()
        {
            try { if (Process != null && !Process.HasExited) { Process.Kill(); Process.WaitForExit(5000); } } catch (InvalidOperationException) { }
            try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
