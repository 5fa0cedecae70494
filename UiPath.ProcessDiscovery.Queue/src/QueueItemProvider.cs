/*
 * Reports screenshots that appear under the captured directory to a listener, passing the name of
 * the screenshot's subdirectory and the file's last write time. Initialize must run first, since
 * it creates the watcher that Start enables and Stop disables. Start can first report screenshots
 * already on disk, oldest first. Only .jpg files lying directly in a first-level subdirectory of
 * the captured directory are reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TaskMining.Common;
using UiPath.ProcessDiscovery.Queue.Settings;

namespace UiPath.ProcessDiscovery.Queue
{
    public class QueueItemProvider : IQueueItemProvider, IQueueService, IDisposable
    {
        public interface IEventsListener
        {
            void OnQueueItemReceived(string screenshotId, DateTime captured);
        }

        private readonly IQueueSettings                   _settings;
        private readonly ILogger<QueueItemProvider>       _logger;
        private readonly IEventsListener                  _eventsListener;
        private          IFileSystemWatcher _watcher;

        public QueueItemProvider(
            IEventsListener            eventsListener,
            IQueueSettings             settings,
            ILogger<QueueItemProvider> logger)
        {
            _settings = settings;
            _logger = logger;
            _eventsListener = eventsListener;
        }

        /// <summary>
        /// Watches the whole tree for created files matching *.jpg; no events flow until Start
        /// enables them.
        /// </summary>
        public Result Initialize()
        {
            _watcher = _settings.FileSystem.FileSystemWatcher.CreateNew(_settings.GetCapturedDirectory().FullName,
                "*.jpg");
            _watcher.IncludeSubdirectories = true;
            _watcher.NotifyFilter          = NotifyFilters.FileName;
            _watcher.Created += OnScreenshotFileCreated;
            if (Type.GetType("Mono.Runtime") != null)
            {
                // Mono watches a new sub directory only once it is reported, so a screenshot written into it at once is missed:
                // there, new sub directories are reported too and looked into
                _watcher.Filter = "*";
                _watcher.NotifyFilter |= NotifyFilters.DirectoryName;
            }

            return Result.Success();
        }

        /// <summary>
        /// When the scan fails, its result is returned and the watcher stays disabled.
        /// </summary>
        public async Task<Result> Start()
        {
            _logger.LogInformation("Starting items provider");
            if (_settings.ScanScreenshotsFolder)
            {
                var result = ScanScreenshotsFolder();
                if (!result.IsSuccess)
                {
                    return result;
                }
            }

            _watcher.EnableRaisingEvents = true;

            _logger.LogInformation("Items provider started");
            return Result.Success();
        }

        /// <summary>
        /// Does nothing when Initialize never ran.
        /// </summary>
        public Result Stop()
        {
            return Result.Try(() =>
            {
                if (_watcher is {})
                {
                    _watcher.EnableRaisingEvents = false;
                }
            });
        }

        /// <summary>
        /// Reports every .jpg directly inside each first-level subdirectory, ordered by last write
        /// time so older screenshots reach the listener first; the subdirectory name serves as the
        /// screenshot id.
        /// </summary>
        public Result ScanScreenshotsFolder()
        {
            _logger.LogInformation("Started scanning for existing screenshots...");

            var capturedData = _settings.GetCapturedDirectory();
            foreach (var file in  GetScreenshotsInFolder(capturedData)
                                  .OrderBy(x => x.LastWriteTimeUtc))
            {
                _eventsListener.OnQueueItemReceived(file.Directory.Name, file.LastWriteTimeUtc);
            }

            _logger.LogInformation("Done scanning for existing screenshots.");
            return Result.Success();
        }

        /// <summary>
        /// An event for a directory becomes one call per .jpg inside it, each re-entering this
        /// handler with the directory as base path, so the remaining checks run per file.
        /// </summary>
        private void OnScreenshotFileCreated(object sender, FileSystemEventArgs e)
        {
            // Watcher names are relative to the watched folder, so this drops anything under a
            // path that begins with the skipped directory name.
            if (e.Name.StartsWith(QueueConstants.SkippedDirectoryName))
            {
                return; //we don't care about files that were skipped by previous extractors 
            }

            if (_settings.FileSystem.Directory.Exists(e.FullPath))
            {
                foreach (var file in _settings.FileSystem.Directory.EnumerateFiles(e.FullPath, "*.jpg"))
                    OnScreenshotFileCreated(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, e.FullPath, Path.GetFileName(file)));
                return;
            }

            if (!e.FullPath.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var screenshotFile = _settings.FileSystem.FileInfo.FromFileName(e.FullPath);
            if (!screenshotFile.Exists)
            {
                return; //file was moved in the meantime by another agent
            }

            var parentDir = _settings.GetCapturedDirectory().FullName;
            var grandParentDir = screenshotFile.Directory?.Parent?.FullName ?? ""; 
            if (!string.Equals(parentDir, grandParentDir, StringComparison.CurrentCultureIgnoreCase))
            {
                return;
            }

            _eventsListener.OnQueueItemReceived(screenshotFile.Directory.Name, screenshotFile.LastWriteTimeUtc);
        }

        private IEnumerable<IFileInfo> GetScreenshotsInFolder(IDirectoryInfo rootDirectory)
        {
            return rootDirectory
                .EnumerateDirectories()
                .SelectMany(subDir => subDir.EnumerateFiles("*.jpg", SearchOption.TopDirectoryOnly));
        }

        [ExcludeFromCodeCoverage]
        public void Dispose()
        {
            _watcher?.Dispose();
        }
    }
}
