/*
 * Writes queue status as JSON files on disk. Init, progress and error reports each overwrite one
 * fixed file, whose absolute path is resolved once from the working directory in the constructor.
 * A settings report creates a new file in the settings' telemetry directory, named from the
 * current UTC time. Alerts and alert dismissals are ignored, and Initialize needs no setup. Write
 * failures are logged and not rethrown.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Diagnostics.CodeAnalysis;
using System.Text;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using TaskMining.Common;

using UiPath.ProcessDiscovery.Queue.Communication.Status.Models;
using UiPath.ProcessDiscovery.Queue.Extensions;
using UiPath.ProcessDiscovery.Queue.Settings;
namespace UiPath.ProcessDiscovery.Queue.Communication.Status
{
    [ExcludeFromCodeCoverage]
    public class FileSystemQueueStatusReporter : IQueueStatusReporter
    {
        private readonly ILogger<FileSystemQueueStatusReporter> _logger;

        public string InitFileName { get; }
        public string InfoFileName { get; }
        public string ErrorFileName { get; }

        public FileSystemQueueStatusReporter(IDirectoryInfo workingDirectory, ILogger<FileSystemQueueStatusReporter> logger)
        {
            _logger = logger;

            this.InitFileName = workingDirectory.MakeAbsolutePath(QueueConstants.InitFileName);
            this.InfoFileName = workingDirectory.MakeAbsolutePath(QueueConstants.InfoFileName);
            this.ErrorFileName = workingDirectory.MakeAbsolutePath(QueueConstants.ErrorFileName);
        }

        public void ReportInitialization(QueueInitStatus status)
        {
            this.WriteFileWithStatus(this.InitFileName, status);
        }

        public void ReportProgress(QueueProgressStatus status)
        {
            this.WriteFileWithStatus(this.InfoFileName, status);
        }

        public void ReportError(QueueErrorStatus status)
        {
            this.WriteFileWithStatus(this.ErrorFileName, status);
        }

        public void ReportAlert(QueueAlertStatus status)
        {
        }

        public void ReportAlertDismiss(QueueAlertDismissStatus status)
        {
        }

        public void ReportQueueSettingsStatus(QueueSettingsStatus status)
        {
            // The round-trip "o" UTC time is passed through GetSafeFileName with '_' before the
            // extension is added, giving one file per report.
            var safeName = DateTime.UtcNow.ToString("o").GetSafeFileName('_') + QueueConstants.QueueMetadataLogExtension;
            // The telemetry directory comes from the settings carried in the status and is created
            // on first use.
            var telemetryDirectory = status.Settings.GetTelemetryDirectory();
            if (!telemetryDirectory.Exists)
            {
                telemetryDirectory.Create();
            }

            var file = telemetryDirectory.GetFile(safeName);
            this.WriteFileWithStatus(file.FullName, status);
        }

        /// <summary>
        /// Replaces the file's contents with the JSON of status.
        /// </summary>
        private void WriteFileWithStatus<T>(string filepath, T status)
        {
            try
            {
                // FileShare.ReadWrite lets other processes open the file while it is being
                // written.
                using (var stream = File.Open(filepath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                {
                    var contents = JsonConvert.SerializeObject(status);

                    var bytes = Encoding.UTF8.GetBytes(contents);

                    stream.Write(bytes, 0, bytes.Length);
                    // OpenOrCreate keeps old bytes, so the file is cut to the new length: 80 bytes
                    // written over a 120-byte file would otherwise leave 40 stale bytes after the
                    // JSON.
                    stream.SetLength(bytes.Length);
                    stream.Flush();
                    stream.Close();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Failed to write file '{filepath}'");
            }
        }

        public Result Initialize()
        {
            return Result.Success();
        }
    }
}
