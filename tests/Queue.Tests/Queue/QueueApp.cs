using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Program.Tests.Queue
{
    /// <summary>The Queue App started as README starts it (mono, from its own folder, under the test run's X display) on a temp working folder.</summary>
    public sealed class QueueApp : IDisposable
    {
        /// <summary>The repository's root, above tests/Queue.Tests/bin/(configuration)/net48.</summary>
        public static string RepositoryFolder { get; } = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));

        /// <summary>The Queue App's own folder (part 009's build output), where its processors and sandbox are laid out.</summary>
        internal static readonly string AppFolder = Path.Combine(RepositoryFolder, "TaskMining.Queue.App", "bin",
            Path.GetFileName(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."))), "net48");

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "queue-" + Guid.NewGuid().ToString("N"));
        public Process Process { get; private set; }

        /// <summary>Extra environment of the app's process, e.g. its own TMPDIR (where Mono keeps the status pipe's socket) or DISPLAY.</summary>
        public System.Collections.Generic.Dictionary<string, string> Env { get; } = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>When set, a shell starts the app and stays its parent; Process is then the shell.</summary>
        public bool UnderShell { get; set; }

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

        public QueueApp Start(string config = "config.json", bool withRecorderSettings = true)
        {
            var exe = Path.Combine(AppFolder, "TaskMining.Queue.App.exe");
            var arguments = $"\"{exe}\" -d \"{Folder}\"" + (withRecorderSettings ? $" -r \"{Path.Combine(Folder, "Settings")}\"" : "") + $" -c \"{config}\"";
            var info = new ProcessStartInfo(UnderShell ? "sh" : "mono", UnderShell ? $"-c \"mono {arguments.Replace('"', '\'')} & wait\"" : arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = AppFolder,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (var variable in Env) info.EnvironmentVariables[variable.Key] = variable.Value;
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

        /// <summary>What a recorder leaves for one action in Captured/id/: its csv (user id and date on line 2) and its screenshot.</summary>
        public void Capture(string id, DateTime? capturedAt = null)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Folder, "Captured", id)).FullName;
            File.WriteAllText(Path.Combine(folder, id + ".csv"), "sep=,\nuser-7,notepad,Untitled,Click,2024 05 06 10:11:12.345\n");
            File.WriteAllBytes(Path.Combine(folder, id + ".jpg"), new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 });
            if (capturedAt != null)
            {
                File.SetLastWriteTimeUtc(Path.Combine(folder, id + ".jpg"), capturedAt.Value);
            }
        }

        /// <summary>Stops the app the hard way, as a crash or a killed process would.</summary>
        public void Kill()
        {
            Process.Kill();
            Process.WaitForExit(5000);
        }

        public void Dispose()
        {
            try { if (Process != null && !Process.HasExited) { Process.Kill(); Process.WaitForExit(5000); } } catch (InvalidOperationException) { }
            try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
