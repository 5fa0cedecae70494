/*
 * Watches the queue working directory for a reset marker file and turns its creation into a reset
 * notification for the listener. Initialize deletes any leftover marker, then builds a watcher for
 * that file name in that directory and subscribes the handler. Start must follow Initialize, since
 * it enables events on the watcher that Initialize creates. Stop unsubscribes, disables and
 * disposes the watcher, and does nothing if Initialize never ran.
 */
using System.IO;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TaskMining.Common;
using UiPath.ProcessDiscovery.Queue.Exceptions;
using UiPath.ProcessDiscovery.Queue.Extensions;
using UiPath.ProcessDiscovery.Queue.Settings;

namespace UiPath.ProcessDiscovery.Queue
{
    public class ResetQueueManager : IQueueService
    {
        public interface IEventsListener
        {
            void OnQueueResetRequested();
        }

        private readonly IQueueSettings _settings;
        private readonly ILogger<ResetQueueManager> _logger;
        private readonly IEventsListener _eventsListener;

        /// <summary>
        /// Set only by Initialize and null until then, which Stop checks for.
        /// </summary>
        private IFileSystemWatcher _fileWatcher;

        public ResetQueueManager(
            IEventsListener eventsListener,
            IQueueSettings settings,
            ILogger<ResetQueueManager> logger)
        {
            _settings = settings;
            _logger = logger;
            _eventsListener = eventsListener;
        }

        public void Stop()
        {
            if (_fileWatcher is null)
            {
                return;
            }

            _fileWatcher.Created -= OnResetFileCreated;
            _fileWatcher.EnableRaisingEvents = false;
            _fileWatcher?.Dispose();
        }

        /// <summary>
        /// Deletes the marker before notifying, so the same file can be created again to request
        /// another reset; the listener is notified whether or not the file still exists.
        /// </summary>
        private void OnResetFileCreated(object sender, FileSystemEventArgs e)
        {
            var fileSystem = _settings.FileSystem;
            if (fileSystem.File.Exists(e.FullPath))
            {
                fileSystem.File.Delete(e.FullPath);
            }

            _eventsListener.OnQueueResetRequested();
        }

        public Result Initialize()
        {
            var resetQueuePath = _settings.GetWorkingDirectory().GetFile(QueueConstants.ResetFileName);
            var fileSystem = _settings.FileSystem;
            // A marker left from before startup is cleared without notifying the listener.
            if (resetQueuePath.Exists)
            {
                resetQueuePath.Delete();
            }
            _fileWatcher = fileSystem.FileSystemWatcher.CreateNew(
                resetQueuePath.DirectoryName,
                resetQueuePath.Name);
            // Only name changes are reported, and of those only Created is handled.
            _fileWatcher.NotifyFilter = NotifyFilters.FileName;
            _fileWatcher.IncludeSubdirectories = false;
            _fileWatcher.Created += OnResetFileCreated;

            return Result.Success();
        }

        public Task<Result> Start()
        {
            // Fails if Initialize has not run, because the watcher is still null.
            _fileWatcher.EnableRaisingEvents = true;
            return Result.Success();
        }
    }
}
