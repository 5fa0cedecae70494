/*
 * Controls the queue's lifetime. It makes sure only one instance runs, unless Settings allows more
 * than one, by holding a named mutex on Windows or a file lock on Unix for the whole life of the
 * process. Stop and reset share one flag: the first caller takes it, later callers get a failure,
 * and the flag is released again only if stopping fails, so that a retry is possible. Stopping
 * goes through every service in a fixed order even when one of them fails. Reset then deletes the
 * queue's storage files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TaskMining.Common;
using TaskMining.Common.Extensions;
using UiPath.ProcessDiscovery.Queue;
using UiPath.ProcessDiscovery.Queue.Exceptions;
using UiPath.ProcessDiscovery.Queue.Extensions;

namespace TaskMining.Queue.App
{
    internal partial class QueueApplicationContext
    {
        /// <summary>
        /// The Local\ prefix places the mutex in the current session's namespace, so the limit of
        /// one instance applies per session.
        /// </summary>
        private const string SingleInstanceMutexName = @"Local\TaskMining.Queue.App";
        private static readonly string[] QueueStorageFileNames = { "DataToRestoreQueue.db", "DataToRestoreQueue-log.db" };

        private Mutex _singleInstanceMutex;
        private FileStream _singleInstanceLock;
        /// <summary>
        /// 0 means running; 1 means a stop or reset has been taken. It is changed only through
        /// Interlocked.
        /// </summary>
        private int _queueStopRequested;

        private void EnsureSingleInstance()
        {
            if (Settings.AllowMultiInstances)
            {
                return;
            }

            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Mono shares no named Mutex between processes: hold a lock on a file in the working folder instead
                var lockFile = new FileStream(Settings.GetWorkingDirectory().GetFile(".queue.lock").FullName,
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                try
                {
                    // Locks one byte; this throws IOException while another process holds that
                    // byte.
                    lockFile.Lock(0, 1);
                }
                catch (IOException)
                {
                    lockFile.Dispose();
                    throw new MultiInstanceException("Another queue instance is already running.");
                }

                // The lock lasts only while this stream stays open, so the stream is kept in a
                // field rather than disposed.
                _singleInstanceLock = lockFile;
                return;
            }

            // initiallyOwned: true; createdNew is false when another process already created a
            // mutex with this name.
            var mutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                throw new MultiInstanceException("Another queue instance is already running.");
            }

            // The field keeps the mutex handle open for the life of the process.
            _singleInstanceMutex = mutex;
        }

        private Task<Result> StopQueue()
        {
            // The exchange returns the earlier value, so of several concurrent callers only the
            // first one proceeds.
            if (Interlocked.Exchange(ref _queueStopRequested, 1) != 0)
            {
                return Task.FromResult(Result.Failure("Queue is already stopping."));
            }

            return StopQueueServices();
        }

        private async Task<Result> ResetQueue()
        {
            if (Interlocked.Exchange(ref _queueStopRequested, 1) != 0)
            {
                return Result.Failure("Queue is already stopping.");
            }

            Logger.LogInformation("Queue resetting...");

            // Storage files are deleted only after every service has stopped successfully; if any
            // stop fails, the files stay and the failure is logged.
            return (await StopQueueServices())
                .Then(() => Result.Try(() =>
                {
                    // Missing files are skipped, and any exception from a delete becomes the
                    // failure "Failed to clear queue storage.".
                    foreach (var file in QueueStorageFileNames.Select(Settings.GetWorkingDirectory().GetFile))
                    {
                        if (file.Exists)
                        {
                            file.Delete();
                        }
                    }
                }, "Failed to clear queue storage."))
                .IfSuccess(() => Logger.LogInformation("Queue reset."))
                .IfFailure((error, exception) => Logger.LogResultError("Failed to reset queue", error, exception));
        }

        private async Task<Result> StopQueueServices()
        {
            Logger.LogInformation("Queue stopping...");

            // Each step is wrapped in Result.Try, so one failure does not skip the later steps. A
            // null service counts as a success. The awaits run in order, so processing has stopped
            // before transporting stops, and storage stops last.
            var results = new List<Result>
            {
                Result.Try(() => ItemProvider?.Stop() ?? Result.Success(), "Failed to stop queue item provider."),
                await Result.Try(() => ProcessingManager?.StopAsync() ?? Result.Success().AsAsyncResult,
                    "Failed to stop processing queue."),
                await Result.Try(() => TransportingManager?.StopAsync() ?? Result.Success().AsAsyncResult,
                    "Failed to stop transporting queue."),
                Result.Try(() => Container?.Resolve<ResetQueueManager>().Stop(), "Failed to stop reset queue manager."),
                Result.Try(() => SystemUsageMonitor?.Dispose(), "Failed to stop system usage monitor."),
                Result.Try(() => DataStorageProvider?.Stop() ?? Result.Success(), "Failed to stop queue storage.")
            };

            // Returns the first failure in list order. If, for example, both processing and
            // storage fail, the processing error is returned.
            var result = results.Where(x => x.IsFailure).DefaultIfEmpty(Result.Success()).First();
            if (result.IsFailure)
            {
                // Releases the flag so that StopQueue or ResetQueue can be called again after a
                // failed stop.
                Interlocked.Exchange(ref _queueStopRequested, 0);
                Logger.LogResultError("Failed to stop queue", result);
            }
            else
            {
                Logger.LogInformation("Queue stopped.");
            }

            return result;
        }
    }
}
