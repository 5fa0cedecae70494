using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using UiPath.TaskMining.Uploader.App;
using UiPath.TaskMining.Uploader.App.Config;
using UiPath.TaskMining.Uploader.App.Core;
using UiPath.TaskMining.Uploader.App.Core.Model;
using UiPath.TaskMining.Uploader.App.Core.Services;
using UiPath.TaskMining.Uploader.App.Models;
using UiPath.TaskMining.Uploader.App.ViewModels;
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
        /// The start view's model and the upload view: projects listed, a new dataset created, the study started, the
        /// dataset initialized (version and metadata with the wrapped key), the key unwrapped, the folder's captured zips
        /// uploaded encrypted, the analyzer gateway notified; then two more actions and a file that is no zip in the folder,
        /// on the same dataset: the same study and key, the files already there not uploaded again, the bad file counted as
        /// skipped, and a status report that the service refuses shown as such.
        /// </summary>
        [Fact]
        public async Task Starts_a_study_on_a_new_dataset_uploads_the_folder_then_resumes_on_it()
        {
            var store = await _app.SignInToTenantAsync();
            store.Directory = CapturedZips(Path.Combine(_app.Folder, "captured"), 1, 3);
            store.StudyName = "Invoices study";
            var model = Model(store);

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
            var (view, notified) = await UploadViewAsync(store);
            Assert.Equal(("3 out of 3 files uploaded", null, true), (view.StatusMessage, view.ErrorMessage, notified));

            var dataset = Path.Combine(_app.Server.DataFolder, store.Dataset.ProjectId.ToString(), store.Dataset.Id.ToString());
            Assert.True(File.Exists(Path.Combine(dataset, "_dsmeta.json")) && File.Exists(Path.Combine(dataset, "_1.0.0.dsversion")));
            var name = $"2024_05_06_{UserId}_1";
            using (var data = new MemoryStream(File.ReadAllBytes(Path.Combine(dataset, UserId, "2024.05.06", "data", name + ".zip.tmenc"))))
            using (var zip = new ZipArchive(new MemoryStream(await EncryptionHelper.DecryptAsync(data, first.Aes))))
            {
                Assert.Equal(new[] { "action.csv" }, zip.Entries.Select(e => e.FullName));
            }

            Assert.True(File.Exists(Path.Combine(dataset, UserId, "2024.05.06", "images", name + ".jpg.tmenc")));

            CapturedZips(store.Directory, 4, 2);
            File.WriteAllText(Path.Combine(store.Directory, $"2024_05_06_{UserId}_6.zip"), "no zip");
            model = Model(store);
            await model.InitializeAsync();
            await model.SetActiveTmProjectAsync(model.TaskMiningProjects.Single());
            await model.SetActiveAifProjectAsync(model.Projects.Single());
            await model.SetActiveDatasetAsync(model.Datasets.Single());
            started = await model.StartUploadAsync();
            Assert.True(started.Successful, started.ErrorMessage);
            var second = store.UploadQueueContext;
            Assert.Equal(first.StudyId, second.StudyId);
            Assert.Equal(first.Aes.Key, second.Aes.Key);
            store.UploadContext.StudyId = Guid.NewGuid(); // a study the service does not know: the status report is refused
            (view, _) = await UploadViewAsync(store);
            Assert.Equal("2 out of 3 files uploaded\n3 were uploaded previously\n1 files were skipped, more information in logs", view.StatusMessage);
            Assert.StartsWith("Data was uploaded successfully, but failed", view.ErrorMessage);
        }

        /// <summary>
        /// The start view's folder scan: a file removed in the seconds after it is passed over when the model reads the
        /// files' attributes to tell cloud storage (two seconds after the scan's start), and the model tells what it found.
        /// </summary>
        [Fact]
        public async Task A_file_removed_after_the_folder_scan_is_passed_over()
        {
            var store = await _app.SignInToTenantAsync();
            store.Directory = CapturedZips(Path.Combine(_app.Folder, "removed"), 1, 3);
            store.StudyName = "Removed files";
            var listener = new ScanListener();
            var model = Model(store, listener);
            await model.InitializeAsync();
            File.Delete(model.DirectorySource.FetchedFiles[0]);
            await Task.Delay(TimeSpan.FromSeconds(3));
            Assert.Equal(3, listener.AttributesChanged); // slow and cloud storage reset at the scan's start, then cloud storage found
        }

        private StartUploadModel Model(AppStore store, ScanListener listener = null) =>
            new StartUploadModel(store, _app.Environment, _app.Configuration.GetSection("Limits").Get<LimitsConfig>(),
                new FileSystemService(), listener ?? new ScanListener(), NullLogger<StartUploadModel>.Instance);

        /// <summary>
        /// The upload view as the app opens it after the start view; done once the analyzer gateway was called (true when
        /// it took the notification) or an error is shown (false). Its progress reports are handled one after another, in
        /// order, as on the app's UI thread.
        /// </summary>
        private async Task<(UploadViewModel View, bool Notified)> UploadViewAsync(AppStore store)
        {
            var done = new TaskCompletionSource<bool>();
            var endpoints = Options<EnvironmentConfig>("Endpoints");
            var gateway = new Gateway(new AnalyzerGatewayService(NullLogger<AnalyzerGatewayService>.Instance, endpoints, store), done);
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new InOrder());
            var view = new UploadViewModel(store, null, Options<UploadingConfig>("Uploading"), endpoints, NullLoggerFactory.Instance,
                new UploadHistoryService(_app.Configuration, NullLogger<UploadHistoryService>.Instance), gateway);
            SynchronizationContext.SetSynchronizationContext(context);
            view.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(view.ErrorMessage)) done.TrySetResult(false); };
            await view.InitializeAsync();
            Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(30))));
            return (view, done.Task.Result);
        }

        private IOptionsSnapshot<T> Options<T>(string section) where T : class =>
            new ServiceCollection().Configure<T>(_app.Configuration.GetSection(section)).BuildServiceProvider()
                .CreateScope().ServiceProvider.GetRequiredService<IOptionsSnapshot<T>>();

        /// <summary>
        /// Zips as the recorder leaves them: the action's csv and its screenshot, named date_user_index.
        /// </summary>
        private static string CapturedZips(string folder, int first, int count)
        {
            Directory.CreateDirectory(folder);
            for (var i = first; i < first + count; i++)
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

            public int AttributesChanged { get; private set; }

            public void OnDirectoryScanningSourceAttributesChanged() => AttributesChanged++;

            public void OnDirectoryScanningStatsUpdated()
            {
            }
        }

        private sealed class Gateway : IAnalyzerGatewayService
        {
            private readonly IAnalyzerGatewayService _gateway;
            private readonly TaskCompletionSource<bool> _called;

            public Gateway(IAnalyzerGatewayService gateway, TaskCompletionSource<bool> called)
            {
                _gateway = gateway;
                _called = called;
            }

            public bool TryNotifyUpload(string studyName, int uploadedFiles)
            {
                var notified = _gateway.TryNotifyUpload(studyName, uploadedFiles);
                _called.TrySetResult(notified);
                return notified;
            }
        }

        private sealed class InOrder : SynchronizationContext
        {
            private Task _last = Task.CompletedTask;

            public override void Post(SendOrPostCallback callback, object state)
            {
                lock (this)
                {
                    _last = _last.ContinueWith(_ => callback(state));
                }
            }
        }
    }
}
