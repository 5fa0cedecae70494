using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using UiPath.TaskMining.Uploader.App;
using UiPath.TaskMining.Uploader.App.Config;
using UiPath.TaskMining.Uploader.App.Core;
using UiPath.TaskMining.Uploader.App.Core.Model;
using UiPath.TaskMining.Uploader.App.Core.Services;
using UiPath.TaskMining.Uploader.App.Models;
using UiPath.TaskMining.Uploader.Core.Helpers;
using Xunit;

namespace UploaderApp.Tests
{
    [Collection("uploader")]
    public class UploadTests
    {
        private const string UserId = "5e3e0839-c55e-49e7-9496-38501e2b446e";
        private readonly UploaderApp _app;

        public UploadTests(UploaderApp app)
        {
            _app = app;
        }

        /// <summary>
        /// The start view's model and the upload view's queue: projects listed, a new dataset created, the study started,
        /// the dataset initialized (version and metadata with the wrapped key), the key unwrapped, the folder's captured
        /// zips uploaded encrypted; then the same dataset again: the same study and key, the files already there skipped.
        /// </summary>
        [Fact]
        public async Task Starts_a_study_on_a_new_dataset_uploads_the_folder_then_resumes_on_it()
        {
            var store = await _app.SignInToTenantAsync();
            store.Directory = CapturedZips(Path.Combine(_app.Folder, "captured"), 3);
            store.StudyName = "Invoices study";
            var model = new StartUploadModel(store, _app.Environment, _app.Configuration.GetSection("Limits").Get<LimitsConfig>(),
                new FileSystemService(), new ScanListener(), NullLogger<StartUploadModel>.Instance);

            await model.InitializeAsync();
            Assert.Equal(3, model.DirectorySource.FetchedFiles.Count);
            await model.SetActiveTmProjectAsync(model.TaskMiningProjects.Single());
            await model.SetActiveAifProjectAsync(model.Projects.Single());
            Assert.Empty(model.Datasets);
            model.NewDatasetName = "Invoices study";
            Assert.False(model.CheckCanStartUpload().HasErrors);

            var started = await model.StartUploadAsync();
            Assert.True(started.Successful, started.ErrorMessage);
            var first = store.UploadQueueContext;
            var progress = await UploadAsync(first);
            Assert.Null(progress.Exception);
            Assert.Equal((3, 0), (progress.Uploaded, progress.Existing));

            var dataset = Path.Combine(_app.Server.DataFolder, store.Dataset.ProjectId.ToString(), store.Dataset.Id.ToString());
            Assert.True(File.Exists(Path.Combine(dataset, "_dsmeta.json")) && File.Exists(Path.Combine(dataset, "_1.0.0.dsversion")));
            var name = $"2024_05_06_{UserId}_1";
            using (var data = new MemoryStream(File.ReadAllBytes(Path.Combine(dataset, UserId, "2024.05.06", "data", name + ".zip.tmenc"))))
            using (var zip = new ZipArchive(new MemoryStream(await EncryptionHelper.DecryptAsync(data, first.Aes))))
            {
                Assert.Equal(new[] { "action.csv" }, zip.Entries.Select(e => e.FullName));
            }

            Assert.True(File.Exists(Path.Combine(dataset, UserId, "2024.05.06", "images", name + ".jpg.tmenc")));

            await model.SetActiveAifProjectAsync(model.Projects.Single());
            await model.SetActiveDatasetAsync(model.Datasets.Single());
            started = await model.StartUploadAsync();
            Assert.True(started.Successful, started.ErrorMessage);
            var second = store.UploadQueueContext;
            Assert.Equal(first.StudyId, second.StudyId);
            Assert.Equal(first.Aes.Key, second.Aes.Key);
            progress = await UploadAsync(second);
            Assert.Equal((0, 3), (progress.Uploaded, progress.Existing));
        }

        private async Task<UploadProgress> UploadAsync(UploadQueueContext context)
        {
            var done = new TaskCompletionSource<UploadProgress>();
            var queue = new UploadQueue(_app.Configuration.GetSection("Uploading").Get<UploadingConfig>(), NullLoggerFactory.Instance,
                new Progress<UploadProgress>(p => { if (p.Done) done.TrySetResult(p); }), new Progress<bool>(_ => { }));
            queue.Upload(context);
            Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(30))));
            return done.Task.Result;
        }

        /// <summary>
        /// Zips as the recorder leaves them: the action's csv and its screenshot, named date_user_index.
        /// </summary>
        private static string CapturedZips(string folder, int count)
        {
            Directory.CreateDirectory(folder);
            for (var i = 1; i <= count; i++)
            {
                using (var zip = ZipFile.Open(Path.Combine(folder, $"2024_05_06_{UserId}_{i}.zip"), ZipArchiveMode.Create))
                {
                    using (var csv = new StreamWriter(zip.CreateEntry("action.csv").Open()))
                    {
                        csv.Write($"ApplicationType,Action,Title,Index,Time\nbrowser,click,Invoices,{i},2024 05 06 10:00:0{i}\n");
                    }

                    using (var screenshot = zip.CreateEntry("screenshot.jpg").Open())
                    {
                        screenshot.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, (byte)i }, 0, 5);
                    }
                }
            }

            return folder;
        }

        private sealed class ScanListener : IDirectoryScanningEventsListener
        {
            public void OnDirectoryScanningStateChanged(bool isDirectoryScanning)
            {
            }

            public void OnDirectoryScanningSourceAssigned()
            {
            }

            public void OnDirectoryScanningError(Exception exception) => throw new InvalidOperationException("The scan failed", exception);

            public void OnDirectoryScanningSourceAttributesChanged()
            {
            }

            public void OnDirectoryScanningStatsUpdated()
            {
            }
        }
    }
}
