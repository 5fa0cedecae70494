/*
 * Starts the Queue App as a separate process against a StandIn service fixture, plants captured
 * items, and checks what reaches blob storage and what info.json reports. DirectUploadTests covers
 * the continuous and ondemand upload types, a failing item, token changes and a refused config.
 * ServiceOutageTests stops the fixture's HTTP listener under a running app and starts it again.
 * Each test builds its own StudyTarget, and every test that stops the listener restarts it, since
 * all tests of the class share the fixture.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Portal.Tests;
using Program.Tests.UploaderCore;
using ServiceStandIn;
using UiPath.TaskMining.Uploader.Core.Helpers;
using Xunit;

namespace Program.Tests.Queue
{
    /// <summary>The Queue App uploading its Ready zips straight to the service stand-in (upload types continuous and ondemand).</summary>
    public class DirectUploadTests : IClassFixture<StandIn>
    {
        /// <summary>
        /// UploadedOne is the fragment info.json shows once one screenshot is uploaded; tests wait
        /// for it and extend it with the skipped count.
        /// </summary>
        internal const string Log = "Logs/Logs.log", UploadedOne = "\"UploadedScreenshotsCount\":1";

        private readonly StandIn _standIn;

        public DirectUploadTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public async Task Continuous_upload_sends_each_ready_zip_as_encrypted_screenshot_and_data()
        {
            var target = await StudyTarget.CreateAsync(_standIn);
            using var app = NewApp(target, "continuous");
            app.Capture("000000001");
            // The captured JPG and CSV are read before Start, so the decrypted blobs can be
            // compared with them afterwards.
            var jpg = File.ReadAllBytes(Path.Combine(app.Folder, "Captured", "000000001", "000000001.jpg"));
            var csv = File.ReadAllText(Path.Combine(app.Folder, "Captured", "000000001", "000000001.csv"));
            app.Start();

            Assert.Contains(UploadedOne, app.WaitFor("info.json", UploadedOne, 90));
            Assert.False(File.Exists(Path.Combine(app.Folder, "Ready", "000000001.zip")));
            Assert.Equal("1.0.0", File.ReadAllText(target.BlobFile("_1.0.0.dsversion")));
            var blobs = target.BlobsOf("000000001");
            // Each item gives two blobs, the zip before the jpg. The last 10 characters of each
            // name are compared, which is exactly the length of .zip.tmenc and of .jpg.tmenc.
            Assert.Equal(new[] { ".zip.tmenc", ".jpg.tmenc" }, Array.ConvertAll(blobs, b => b.Substring(b.Length - 10)));
            // Every blob lies at the path AiFabricFilePathHelper derives from the blob's own file
            // name.
            Assert.All(blobs, b => Assert.Equal(AiFabricFilePathHelper.GetAiFabricFilePath(Path.GetFileName(b)), b));
            // The zip blob decrypts to an archive whose only entry is the CSV, rendered by
            // EntriesOf as name:content. The jpg blob decrypts to the captured bytes unchanged.
            Assert.Equal("000000001.csv:" + csv, StudyTarget.EntriesOf(await target.DecryptAsync(blobs[0])));
            Assert.Equal(jpg, await target.DecryptAsync(blobs[1]));
        }

        [Fact]
        public async Task On_demand_upload_sends_only_items_captured_before_the_newest_request()
        {
            var target = await StudyTarget.CreateAsync(_standIn);
            using var app = new QueueApp(target.UploadJson("ondemand"), extraSettings: "\"TimeBeforeStartProcessing\":5,");
            // The first item is dated ten minutes back, before the request posted next. The 100 ms
            // sleep makes the second item's capture time fall after that request.
            app.Capture("000000001", DateTime.UtcNow.AddMinutes(-10));
            await _standIn.AdminSendAsync(HttpMethod.Post,
                $"acme/DefaultTenant/taskmining_/console/v2/api/admin/p/{target.ProjectId}/uploading/requests", "{\"userId\":\"user-7\"}");
            Thread.Sleep(100);
            app.Capture("000000002");
            app.Start();

            Assert.Contains(UploadedOne, app.WaitFor("info.json", UploadedOne, 90));
            // Both blobs of the first item arrive and none of the second, whose zip still waits in
            // Ready.
            Assert.Equal(2, target.BlobsOf("000000001").Length);
            Assert.Empty(target.BlobsOf("000000002"));
            Assert.True(File.Exists(Path.Combine(app.Folder, "Ready", "000000002.zip")));
        }

        [Fact]
        public async Task An_item_waiting_for_a_request_at_a_clean_stop_is_uploaded_after_the_next_start()
        {
            var target = await StudyTarget.CreateAsync(_standIn);
            using var app = StatusPipe.Isolate(NewApp(target, "ondemand"));
            app.Capture("000000001", DateTime.UtcNow.AddMinutes(-10));
            app.Start();
            using (var pipe = new StatusPipe(app))
            {
                // No new requests shows the item is waiting. StopQueue then ends the app within 30
                // s, and the zip must still be in Ready afterwards.
                Assert.Contains("No new requests", app.WaitFor(Log, "No new requests", 60));
                pipe.Write(StatusPipe.Frame("{\"EventName\":\"StopQueue\"}"));
                Assert.True(app.Process.WaitForExit(30000));
            }
            Assert.True(File.Exists(Path.Combine(app.Folder, "Ready", "000000001.zip")));

            // The request is posted while the app is down, and the restarted app must find it and
            // upload the older item.
            await _standIn.AdminSendAsync(HttpMethod.Post,
                $"acme/DefaultTenant/taskmining_/console/v2/api/admin/p/{target.ProjectId}/uploading/requests", "{\"userId\":\"user-7\"}");
            app.Start();
            Assert.Contains(UploadedOne, app.WaitFor("info.json", UploadedOne, 90));
            Assert.Equal(2, target.BlobsOf("000000001").Length);
        }

        [Fact]
        public async Task An_item_whose_upload_keeps_failing_is_skipped_while_the_rest_of_its_batch_is_uploaded()
        {
            var target = await StudyTarget.CreateAsync(_standIn);
            using var app = NewApp(target, "continuous");
            app.Capture("000000001");
            app.Capture("000000002");
            // The second item's CSV names another user, user-8, so its blobs go under a different
            // folder than the first item's.
            File.WriteAllText(Path.Combine(app.Folder, "Captured", "000000002", "000000002.csv"), "sep=,\nuser-8,notepad,Untitled,Click,2024 05 06 10:11:12.345\n");
            // the storage cannot take the second user's blobs: a file stands where their folder would go
            Directory.CreateDirectory(Path.GetDirectoryName(target.BlobFile("user-8")));
            File.WriteAllText(target.BlobFile("user-8"), "");
            app.Start();

            // The batch must report one upload and one skip; the longer 120 s wait leaves room for
            // the failing upload to be tried again before it is skipped.
            Assert.Contains(UploadedOne + ",\"SkippedScreenshotsCount\":1", app.WaitFor("info.json", UploadedOne + ",\"SkippedScreenshotsCount\":1", 120));
            Assert.Equal(2, target.BlobsOf("000000001").Length);
        }

        [Fact]
        public async Task A_new_token_in_the_recorder_settings_is_used_by_the_later_calls()
        {
            var target = await StudyTarget.CreateAsync(_standIn);
            using var app = NewApp(target, "continuous");
            // An empty access_token makes the first calls fail as Unauthorized. The app keeps
            // running, and once the Settings file is rewritten the later calls use token-2.
            File.WriteAllText(Path.Combine(app.Folder, "Settings"), "{\"access_token\":\"\",\"proxy\":{\"isEnabled\":false}}");
            app.Capture("000000001");
            app.Start();

            Assert.Contains("Status: Unauthorized", app.WaitFor(Log, "Status: Unauthorized"));
            File.WriteAllText(Path.Combine(app.Folder, "Settings"), "{\"access_token\":\"token-2\",\"proxy\":{\"isEnabled\":false}}");

            Assert.Contains(UploadedOne, app.WaitFor("info.json", UploadedOne, 90));
            Assert.Equal(2, target.BlobsOf("000000001").Length);
        }

        [Fact]
        public async Task A_config_that_turns_results_batching_off_is_refused()
        {
            var target = await StudyTarget.CreateAsync(_standIn);
            // ResultsBatching false is inserted as the first member of the Configuration object in
            // the upload JSON, and the app must refuse to start with it.
            using var app = new QueueApp(target.UploadJson("continuous").Replace("\"Configuration\":{", "\"Configuration\":{\"ResultsBatching\":false,"));
            app.Start();

            Assert.Contains("Failed to start application: Results batching feature is disabled",
                app.WaitFor(Log, "Failed to start application: Results batching feature is disabled", 30));
        }

        /// <summary>
        /// Apps built here use TimeBeforeStartProcessing 0; tests that need another value build
        /// QueueApp themselves.
        /// </summary>
        internal static QueueApp NewApp(StudyTarget target, string uploadType) =>
            new QueueApp(target.UploadJson(uploadType), extraSettings: "\"TimeBeforeStartProcessing\":0,");
    }

    /// <summary>The service going away under a running Queue App (a stand-in of its own, stopped and started again).</summary>
    public class ServiceOutageTests : IClassFixture<StandIn>
    {
        private readonly StandIn _standIn;

        public ServiceOutageTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        /// <summary>The service goes down: the stand-in's listener stops until Server.Start is called again.</summary>
        private void StopServing() =>
            ((HttpListener)typeof(StandInServer).GetField("_listener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_standIn.Server)).Stop();

        [Fact]
        public async Task While_the_service_is_down_the_alert_stands_and_retry_in_the_tray_resumes_uploading_once_it_is_back()
        {
            using var tray = new Tray();
            var target = await StudyTarget.CreateAsync(_standIn);
            using var app = DirectUploadTests.NewApp(target, "continuous");
            // DISPLAY points the app at the Tray's display, so the test can click its tray menu.
            app.Env["DISPLAY"] = tray.Display;
            app.Capture("000000001");
            app.Start();
            // The listener is stopped only after the item has joined a transporting batch, so the
            // outage hits the upload itself.
            Assert.Contains("added to transporting batch", app.WaitFor(DirectUploadTests.Log, "added to transporting batch"));

            StopServing();
            Assert.Contains("(AiCenterStorageNotAccessible)", app.WaitFor(DirectUploadTests.Log, "(AiCenterStorageNotAccessible)", 60));
            // The alert time anchors the sleep below, which lasts until 62 s after the alert. That
            // is past the minute the circuit breaker stays open, and only then is the first tray
            // item clicked to retry.
            var alerted = DateTime.UtcNow;
            _standIn.Server.Start();

            // Five failed calls keep the client's circuit breaker open for a minute; meanwhile the checks fail and the waits grow.
            Assert.DoesNotContain("AQU0001 dismissed", app.WaitFor(DirectUploadTests.Log, "next attempt after 60s", 60));
            Thread.Sleep(alerted.AddSeconds(62) - DateTime.UtcNow);
            tray.ClickFirstMenuItem();

            Assert.Contains("AQU0001 dismissed", app.WaitFor(DirectUploadTests.Log, "AQU0001 dismissed", 10));
            Assert.Contains(DirectUploadTests.UploadedOne, app.WaitFor("info.json", DirectUploadTests.UploadedOne, 20));
        }

        [Fact]
        public async Task An_on_demand_item_waits_through_a_failed_check_for_requests_and_is_uploaded_after_a_later_check()
        {
            var target = await StudyTarget.CreateAsync(_standIn);
            using var app = new QueueApp(target.UploadJson("ondemand"), extraSettings: "\"TimeBeforeStartProcessing\":30,");
            app.Capture("000000001");
            app.Start();
            // The public key is fetched before the outage, so only the request checks run into the
            // stopped listener.
            Assert.Contains("Public key with version", app.WaitFor(DirectUploadTests.Log, "Public key with version", 40));

            StopServing();
            try
            {
                Assert.Contains("Checking for upload requests...", app.WaitFor(DirectUploadTests.Log, "Checking for upload requests...", 60));
                // The 3 s sleep keeps the listener down while that check runs, so the check fails.
                // The finally restarts the listener even if the wait throws.
                Thread.Sleep(3000);
            }
            finally
            {
                _standIn.Server.Start();
            }
            // The request is posted only after the failed check, so only a later check can find
            // it.
            await _standIn.AdminSendAsync(HttpMethod.Post,
                $"acme/DefaultTenant/taskmining_/console/v2/api/admin/p/{target.ProjectId}/uploading/requests", "{\"userId\":\"user-7\"}");

            // the next check comes DelayBetweenUploadRequestsChecks (2 min) after the failed one
            Assert.Contains(DirectUploadTests.UploadedOne, app.WaitFor("info.json", DirectUploadTests.UploadedOne, 200));
            Assert.Equal(2, target.BlobsOf("000000001").Length);
        }

        [Fact]
        public async Task Stopping_while_the_service_is_down_ends_the_app()
        {
            var target = await StudyTarget.CreateAsync(_standIn);
            using var app = StatusPipe.Isolate(DirectUploadTests.NewApp(target, "continuous"));
            app.Capture("000000001");
            app.Start();
            using var pipe = new StatusPipe(app);
            Assert.Contains("added to transporting batch", app.WaitFor(DirectUploadTests.Log, "added to transporting batch"));

            StopServing();
            try
            {
                Assert.Contains("(AiCenterStorageNotAccessible)", app.WaitFor(DirectUploadTests.Log, "(AiCenterStorageNotAccessible)", 60));
                // StopQueue is sent while the listener is down, and the app must still exit within
                // 30 s after logging Queue stopped.
                pipe.Write(StatusPipe.Frame("{\"EventName\":\"StopQueue\"}"));
                Assert.True(app.Process.WaitForExit(30000), "still running while the service is down");
                Assert.Contains("Queue stopped.", app.Read(DirectUploadTests.Log));
                Assert.Null(app.Read("errors.json")); // a stop, not a lost connection
            }
            finally
            {
                // Restarted in finally, so the fixture serves the class's other tests even when an
                // assertion here fails.
                _standIn.Server.Start();
            }
        }
    }
}
