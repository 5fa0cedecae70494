/*
 * Builds the upload queue with its builder against the StandIn fixture and drives it with Run. Run
 * is one object that supplies the files, decides which of them are uploaded, answers the retry
 * prompt and records every status event. RunAsync stages a folder with a non-zip file, a captured
 * zip and a second captured zip that the callbacks skip. It starts the queue and waits up to a
 * minute for Finished. The first two tests check the recorded events, the prompt count, the
 * progress and the blobs for a Retry and a Cancel answer. The third hands three zips at once with
 * one upload allowed in parallel, stops mid-upload and expects no error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Portal.Tests;
using UiPath.Portal.Client.TaskMining.Models;
using UiPath.TaskMining.Uploader.Core.Model;
using UiPath.TaskMining.Uploader.Core.Services;
using UiPath.TaskMining.Uploader.Core.UploadQueue;
using Xunit;

namespace Program.Tests.UploaderCore
{
    /// <summary>Part 008's upload queue, built with its builder on a folder of captured zips, against the stand-in.</summary>
    public class UploadQueueTests : IClassFixture<StandIn>
    {
        /// <summary>
        /// xUnit creates one fixture for the whole class, so tests share it; each test makes its
        /// own StudyTarget so their blobs do not mix.
        /// </summary>
        private readonly StandIn _standIn;

        public UploadQueueTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public async Task Uploads_the_folder_reporting_each_file_and_asks_to_go_on_after_a_failure()
        {
            var target = await StudyTarget.CreateAsync(_standIn);
            // The broken zip fails first, and the prompt is answered with Retry.
            var run = await RunAsync(target, UserUploadRetryChoice.Retry);

            // A null exception at the end means the upload finished without an error.
            Assert.Null(await run.Finished.Task);
            // Events start with the status before uploading begins. The broken zip fails and the
            // next zip uploads. 000000002.zip never shows up, because CheckFileShouldBeUploaded
            // refused it.
            Assert.Equal(new[]
            {
                "uploading False", "uploading True", "000000000.zip Uploading Unset", "000000000.zip FirstChanceFail Fail",
                "000000001.zip Uploading Unset", "000000001.zip Uploaded Success", "uploading False"
            }, run.Events);
            // FailedFilesThreshold is 0 in Build, and exactly one prompt is expected after the
            // single failure.
            Assert.Equal(1, run.Asked);
            // With Retry, the final progress counts one uploaded file and no failed one.
            Assert.Equal((1u, 0u), run.Progress);
            // The blobs must decrypt with the dataset's key back to the original image and csv.
            Assert.Equal(StudyTarget.Jpg, await target.DecryptAsync("ana/2024.05.06/images/2024_05_06_ana_000000001.jpg.tmenc"));
            Assert.Equal("000000001.csv:" + StudyTarget.Csv,
                StudyTarget.EntriesOf(await target.DecryptAsync("ana/2024.05.06/data/2024_05_06_ana_000000001.zip.tmenc")));
            // The skipped zip left no data blob.
            Assert.False(File.Exists(target.BlobFile("ana/2024.05.06/data/2024_05_06_ana_000000002.zip.tmenc")));
        }

        [Fact]
        public async Task Cancel_after_too_many_failures_stops_the_upload()
        {
            var target = await StudyTarget.CreateAsync(_standIn);
            // The same files, but the prompt is answered with Cancel.
            var run = await RunAsync(target, UserUploadRetryChoice.Cancel);

            Assert.Null(await run.Finished.Task);
            Assert.Equal("uploading False", run.Events.Last());
            // Cancel stops before the good zip is even reported as uploading, and the single
            // failure stays counted.
            Assert.DoesNotContain(run.Events, e => e.StartsWith("000000001.zip"));
            Assert.Equal((0u, 1u), run.Progress);
        }

        [Fact]
        public async Task Stop_during_an_upload_waits_for_it_and_ends_without_an_error()
        {
            var target = await StudyTarget.CreateAsync(_standIn);
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "upload-queue-" + Guid.NewGuid().ToString("N"))).FullName;
            // Range(3, 3) gives 3, 4 and 5, so the files are 000000003.zip to 000000005.zip.
            // SlowFirstUpload hands them all without waiting.
            var run = new Run(Enumerable.Range(3, 3).Select(i => StudyTarget.WriteCapturedZip(Path.Combine(folder, $"00000000{i}.zip"))).ToArray(), UserUploadRetryChoice.Retry) { SlowFirstUpload = true };
            // One upload at a time, so the other files wait while the first one is held.
            var queue = Build(target, run, 1);

            queue.StartUpload();
            // Stops only after every file has been handed and the first upload has started, or
            // after 60 seconds.
            await Task.WhenAny(Task.WhenAll(run.Handed.Task, run.Started.Task), Task.Delay(TimeSpan.FromSeconds(60)));
            queue.StopUpload();
            // The folder is removed only after StopUpload has returned.
            Directory.Delete(folder, true);

            // IsRunning must already be false right after StopUpload returns, which is how the
            // test checks that the stop waited for the upload in progress.
            Assert.False(queue.IsRunning);
            Assert.Equal(3, run.Events.Count(e => e == "uploading False"));
            Assert.Null(await run.Finished.Task);
        }

        /// <summary>
        /// A broken zip, a captured zip and one the callbacks skip; failures count from the first one on.
        /// </summary>
        private async Task<Run> RunAsync(StudyTarget target, UserUploadRetryChoice choice)
        {
            // A fresh folder per run; names sort so the broken file comes first.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "upload-queue-" + Guid.NewGuid().ToString("N"))).FullName;
            // Text with a .zip name, so the queue receives a file that is not a valid zip.
            File.WriteAllText(Path.Combine(folder, "000000000.zip"), "not a zip");
            StudyTarget.WriteCapturedZip(Path.Combine(folder, "000000001.zip"));
            StudyTarget.WriteCapturedZip(Path.Combine(folder, "000000002.zip"));
            // The file list is sorted and handed in that order.
            var run = new Run(Directory.GetFiles(folder).OrderBy(f => f).ToArray(), choice);
            Build(target, run).StartUpload();
            // The wait is capped at 60 seconds, so a queue that never finishes makes the
            // assertions fail instead of hanging.
            await Task.WhenAny(run.Finished.Task, Task.Delay(TimeSpan.FromSeconds(60)));
            // The folder is removed whether or not the run finished.
            Directory.Delete(folder, true);
            return run;
        }

        /// <summary>
        /// Run fills all four host roles. FailedFilesThreshold is 0, and the metadata and public
        /// key bundle come from the target's dataset and study.
        /// </summary>
        private UploadQueue Build(StudyTarget target, Run run, int maxParallelUploads = -1) => UploadQueue.Builder.Create()
            .Configure(c => { c.FailedFilesThreshold = 0; c.MaxParallelUploads = maxParallelUploads; })
            .UseAifClient(_standIn.Aif())
            .UseTaskMiningClient(_standIn.Studies())
            .SetMetadata(new UploadMetadata
            {
                Dataset = target.Dataset, StudyId = target.Study.StudyId, CompanyId = target.Study.CompanyId,
                TenantId = target.Dataset.TenantId, TaskMiningProject = new Project { Id = target.ProjectId }
            })
            .SetEncryptionKey(target.Study.PublicKeyBundle)
            .SetFilesSource(run)
            .SetEventsListener(run)
            .SetFilesProcessingCallbacks(run)
            .SetUserInteraction(run)
            .Build();

        /// <summary>The host's side: hands the files in one at a time, once the previous one is done (all at once when the first upload is slow), and records what it is told.</summary>
        private sealed class Run : IFilesSource, IEventsListener, IFilesProcessingCallbacks, IUserInteractionCallbacks
        {
            /// <summary>
            /// The paths handed in, in the order given.
            /// </summary>
            private readonly string[] _files;
            /// <summary>
            /// The answer given to every retry prompt.
            /// </summary>
            private readonly UserUploadRetryChoice _choice;
            /// <summary>
            /// One completion per file, created by whichever side asks first, so the enumerator's
            /// wait and the status callback meet whatever their order.
            /// </summary>
            private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _done = new();

            public Run(string[] files, UserUploadRetryChoice choice)
            {
                _files = files;
                _choice = choice;
            }

            /// <summary>
            /// Every status in the order the callbacks gave it; the tests assert on this exact
            /// sequence.
            /// </summary>
            public ConcurrentQueue<string> Events { get; } = new();
            /// <summary>
            /// Set with the exception passed when uploading stops after it had started.
            /// </summary>
            public TaskCompletionSource<Exception> Finished { get; } = new();
            public bool SlowFirstUpload { get; set; }
            /// <summary>
            /// RunContinuationsAsynchronously keeps the test's code after the await off the queue's
            /// thread, because Started is completed inside a status callback.
            /// </summary>
            public TaskCompletionSource<bool> Handed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
            public TaskCompletionSource<bool> Started { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// The number of retry prompts.
            /// </summary>
            public int Asked { get; private set; }
            /// <summary>
            /// The uploaded and failed counts from the last progress report.
            /// </summary>
            public (uint, uint) Progress { get; private set; }

            /// <summary>
            /// Yields one file, then waits until that file is done or the run has finished before
            /// yielding the next, unless SlowFirstUpload is set.
            /// </summary>
            public async IAsyncEnumerator<string> GetAsyncEnumerator(CancellationToken cancellationToken = default)
            {
                foreach (var file in _files)
                {
                    yield return file;
                    if (!SlowFirstUpload)
                        await Task.WhenAny(Done(file).Task, Finished.Task);
                }

                // Set only once the queue has taken every file.
                Handed.TrySetResult(true);
            }

            public Task<bool> CheckFileShouldBeUploaded(string filePath)
            {
                // Refuses only names ending in 000000002.zip.
                var upload = !filePath.EndsWith("000000002.zip");
                if (!upload)
                {
                    // A refused file gets no status callback, so its Done is completed here to let
                    // the enumerator move on.
                    Done(filePath).TrySetResult(true);
                }

                return Task.FromResult(upload);
            }

            public Task<UserUploadRetryChoice> AskForRetryUpload()
            {
                // Counts each prompt before answering with the fixed choice.
                Asked++;
                return Task.FromResult(_choice);
            }

            public void OnUploadingStatusChanged(bool isUploading, Exception exception)
            {
                Events.Enqueue("uploading " + isUploading);
                // The first status reported is false before any upload starts, so Finished waits
                // until uploading True has been seen.
                if (!isUploading && Events.Contains("uploading True"))
                {
                    Finished.TrySetResult(exception);
                }
            }

            /// <summary>
            /// Only the last report is kept.
            /// </summary>
            public void OnUploadingProgress(uint uploaded, uint failed, TimeSpan duration) => Progress = (uploaded, failed);

            public void OnFileUploadStatusChanged(string file, FileUploadStatus status, TransportFileResult result)
            {
                // Records the file name, status and outcome; the tests match these strings.
                Events.Enqueue($"{Path.GetFileName(file)} {status} {result.Outcome}");
                // Only the first Uploading event wins TrySetResult, and the one-second sleep
                // inside that callback holds the first upload in progress while the test calls
                // StopUpload.
                if (SlowFirstUpload && status == FileUploadStatus.Uploading && Started.TrySetResult(true))
                {
                    Thread.Sleep(1000);
                }

                // Any status other than Uploading, such as Uploaded or FirstChanceFail, ends that
                // file and releases the enumerator.
                if (status != FileUploadStatus.Uploading)
                {
                    Done(file).TrySetResult(true);
                }
            }

            /// <summary>
            /// GetOrAdd returns the same completion for a path no matter which caller asks first.
            /// </summary>
            private TaskCompletionSource<bool> Done(string file) => _done.GetOrAdd(file, _ => new TaskCompletionSource<bool>());
        }
    }
}
