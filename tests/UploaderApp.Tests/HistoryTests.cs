/*
 * Records uploads in UploadHistoryService from an AppStore with a signed-in user and a folder, and
 * writes the history under a path that configuration gives through an environment variable. It
 * checks three things: an entry is refused until a study name is set, a second service instance
 * reads back the last entry, and the written history.json holds two entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using UiPath.TaskMining.Uploader.App.Core.Model;
using UiPath.TaskMining.Uploader.App.Core.Services;
using Xunit;

namespace UploaderApp.Tests
{
    [Collection("uploader")]
    public class HistoryTests
    {
        private readonly UploaderApp _app;

        public HistoryTests(UploaderApp app)
        {
            _app = app;
        }

        /// <summary>
        /// The upload view records each upload it starts; the next start of the app restores the last one (user, folder,
        /// study). AppData:BasePath may hold environment variables.
        /// </summary>
        [Fact]
        public async Task Records_started_uploads_and_gives_back_the_last_one()
        {
            // The variable is set process-wide before the service is built, so that the
            // %UPLOADER_TESTS_FOLDER% placeholder in AppData:BasePath can resolve to the fixture's
            // temporary folder, where the test later reads history/history.json.
            Environment.SetEnvironmentVariable("UPLOADER_TESTS_FOLDER", _app.Folder);
            var config = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string> { ["AppData:BasePath"] = "%UPLOADER_TESTS_FOLDER%/history" })
                .Build();
            var store = new AppStore().UseAuthority(new UserAuthority { Email = "ana.lee@acme.test" }, false);
            store.Directory = Path.Combine(_app.Folder, "captured");
            var history = new UploadHistoryService(config, NullLogger<UploadHistoryService>.Instance);

            // With no study name set yet, the store does not make an entry, so TryAddFromStore
            // returns false.
            Assert.False(await history.TryAddFromStore(store));
            store.StudyName = "Invoices study";
            Assert.True(await history.TryAddFromStore(store));
            // The same store is accepted a second time, and the file later holds two entries, so a
            // repeated upload is not merged into the earlier one.
            Assert.True(await history.TryAddFromStore(store));

            // A fresh instance shares only the configuration with the first, so the last entry it
            // returns has to come from what was written to disk.
            var last = await new UploadHistoryService(config, NullLogger<UploadHistoryService>.Instance).TryLoadLastEntry();
            Assert.Equal(("ana.lee@acme.test", store.Directory, "Invoices study"), (last.Email, last.Directory, last.StudyName));
            var entries = JObject.Parse(File.ReadAllText(Path.Combine(_app.Folder, "history", "history.json")))["Entries"];
            Assert.Equal(2, ((JArray)entries).Count);
        }
    }
}
