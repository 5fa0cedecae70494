/*
 * Plays the recorder's side of the queue app's status pipe and checks traffic in both directions.
 * StatusPipe connects to the app's pipe inside the TMPDIR that Isolate puts in app.Env, so Isolate
 * has to run before the pipe is built. It writes length-prefixed frames and keeps every frame it
 * reads, so a later wait can match a frame read during an earlier one. The tests wait for status
 * events such as Init, Progress, Alert and Error and send RetryTransport and RestartUpload control
 * frames, then confirm in the app's log that these were handled. One test splits frames across
 * writes, and one checks that the two message shapes reject each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UiPath.ProcessDiscovery.Queue.Communication.MessageProcessor;
using UiPath.ProcessDiscovery.Queue.Communication.Status.Models;
using UiPath.ProcessDiscovery.Queue.Settings;
using Xunit;

namespace Program.Tests.Queue
{
    /// <summary>The recorder's end of the status pipe: a frame is a 4-byte little-endian length and that many UTF-8 bytes.</summary>
    internal sealed class StatusPipe : IDisposable
    {
        /// <summary>
        /// The client end, opened for both directions and asynchronous, because reads are started
        /// with ReadAsync and then waited on with a timeout.
        /// </summary>
        readonly NamedPipeClientStream _pipe;
        /// <summary>
        /// Every frame read so far, in arrival order. WaitFor searches this list before reading
        /// more, so a frame read while waiting for another one still satisfies a later wait.
        /// </summary>
        public List<string> Frames { get; } = new List<string>();

        /// <summary>Gives the app its own TMPDIR (Mono keeps a pipe as the socket TMPDIR/CoreFxPipe_name) so parallel apps don't share it.</summary>
        public static QueueApp Isolate(QueueApp app)
        {
            // The folder lives under the app's own folder, so each app gets its own TMPDIR and the
            // pipe path built from it in the constructor.
            app.Env["TMPDIR"] = Directory.CreateDirectory(Path.Combine(app.Folder, ".tmp")).FullName;
            return app;
        }

        public StatusPipe(QueueApp app)
        {
            // The pipe name is given as the full socket path under the app's TMPDIR. This reads
            // app.Env["TMPDIR"], which only Isolate sets.
            _pipe = new NamedPipeClientStream(".", Path.Combine(app.Env["TMPDIR"], "CoreFxPipe_" + QueueConstants.QueueStatusNamedPipeName),
                PipeDirection.InOut, PipeOptions.Asynchronous);
            // Waits up to 30 seconds for the app to create its end of the pipe.
            _pipe.Connect(30000);
        }

        public static byte[] Frame(string json)
        {
            var body = Encoding.UTF8.GetBytes(json);
            // BitConverter writes the length in the machine's byte order. For example, "{}" is 2
            // bytes, so on a little-endian machine the frame is 02 00 00 00 7B 7D.
            return BitConverter.GetBytes(body.Length).Concat(body).ToArray();
        }

        public void Write(byte[] bytes)
        {
            _pipe.Write(bytes, 0, bytes.Length);
            // Flush follows each write, so the bytes reach the app at once; the split-frame test
            // depends on this to deliver its two writes separately.
            _pipe.Flush();
        }

        /// <summary>Reads frames until one holds the text; null on timeout or when the app closed the pipe.</summary>
        public string WaitFor(string text, int seconds = 30)
        {
            // One deadline covers every header and body read in this call, not each read on its
            // own.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            var found = Frames.FirstOrDefault(x => x.Contains(text));
            while (found == null)
            {
                // The 4-byte header gives the body length. A null header (timeout or closed pipe)
                // makes body null too, and WaitFor gives up.
                var header = ReadExactly(4, until);
                // A zero length reads nothing and yields an empty body, which is stored as an
                // empty frame and is not treated as a failure.
                var body = header == null ? null : ReadExactly(BitConverter.ToInt32(header, 0), until);
                if (body == null) return null;
                Frames.Add(Encoding.UTF8.GetString(body));
                // Frames that don't match stay in Frames for later calls, and the loop goes on to
                // the next frame.
                if (Frames.Last().Contains(text)) found = Frames.Last();
            }
            return found;
        }

        byte[] ReadExactly(int count, DateTime until)
        {
            var buffer = new byte[count];
            // A pipe read can return fewer bytes than asked, so the loop keeps reading into the
            // remaining part of the buffer until count bytes have arrived.
            for (var offset = 0; offset < count;)
            {
                var read = _pipe.ReadAsync(buffer, offset, count - offset);
                var left = until - DateTime.UtcNow;
                // The read fails on any of three conditions: the deadline has already passed, the
                // read doesn't finish in the time left, or it returns 0 bytes, which means the app
                // closed its end.
                if (left <= TimeSpan.Zero || !read.Wait(left) || read.Result == 0) return null;
                offset += read.Result;
            }
            return buffer;
        }

        /// <summary>True when the app closes its end of the pipe (it ended) within the time.</summary>
        public bool ClosedWithin(int seconds)
        {
            // Incoming data is read and thrown away; only the end of the stream matters here.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            var buffer = new byte[4096];
            try
            {
                // read starts at 1 only to enter the loop. It ends when ReadAsync returns 0, which
                // means the other end closed.
                for (var read = 1; read > 0;)
                {
                    var reading = _pipe.ReadAsync(buffer, 0, buffer.Length);
                    // Math.Max keeps the wait at zero or more once the deadline has passed, since
                    // Task.Wait rejects negative timeouts other than -1 ms.
                    if (!reading.Wait(TimeSpan.FromMilliseconds(Math.Max(0, (until - DateTime.UtcNow).TotalMilliseconds)))) return false;
                    read = reading.Result;
                }
                return true;
            }
            catch (AggregateException)
            {
                // A read that faults surfaces from Wait as an AggregateException and is counted as
                // the pipe having closed.
                return true;
            }
        }

        public void Dispose() => _pipe.Dispose();
    }

    /// <summary>Jobs 7 and 8: status frames go out on the pipe, control frames come in and reach their handlers.</summary>
    public class StatusPipeTests
    {
        /// <summary>
        /// The log path is relative to the app's folder, as passed to app.Read and app.WaitFor.
        /// </summary>
        static readonly string Log = Path.Combine("Logs", "Logs.log");

        [Fact]
        public void StatusGoesOutAndControlMessagesReachTheirHandlers()
        {
            // A unique path that is not created yet, so the upload target is missing at first and
            // the Alert below is expected.
            var share = Path.Combine(Path.GetTempPath(), "share-" + Guid.NewGuid().ToString("N"));
            // The configuration points an nsf upload at that share with intermittent access on.
            // TimeBeforeStartProcessing 0 lets the capture be processed without a delay.
            using var app = StatusPipe.Isolate(new QueueApp("{\"UploadType\":\"nsf\",\"Configuration\":{\"SharedFolderPath\":" +
                JsonConvert.ToString(share) + ",\"SharedFolderIntermittentAccess\":true,\"DeleteLocalAfterUpload\":false}}",
                extraSettings: "\"TimeBeforeStartProcessing\":0,"));
            // The capture is added before Start, dated an hour back, so it is there when the queue
            // begins.
            app.Capture("a1", DateTime.UtcNow.AddHours(-1));
            app.Start();
            try
            {
                using var pipe = new StatusPipe(app);
                // These three waits may be met in any arrival order, since WaitFor also searches
                // frames read during earlier waits.
                Assert.NotNull(pipe.WaitFor("\"EventName\":\"Init\""));
                Assert.NotNull(pipe.WaitFor("\"EventName\":\"Progress\""));
                Assert.Contains("AiCenterStorageNotAccessible", pipe.WaitFor("\"EventName\":\"Alert\""));

                // RetryTransport wakes the reconnect wait at once (the next check would come after 10 s)
                Directory.CreateDirectory(share);
                pipe.Write(StatusPipe.Frame("{\"EventName\":\"RetryTransport\"}"));
                // The 8-second limit is below the 10-second check interval, so this step only
                // passes if RetryTransport woke the wait.
                Assert.Contains("AiCenterStorageNotAccessible", pipe.WaitFor("\"EventName\":\"AlertDismiss\"", 8));
                // Read, not WaitFor, because the AlertDismiss frame has already been received at
                // this point.
                Assert.Contains("Received user signal", app.Read(Log));
                Assert.Contains("Item 'a1' copied", app.WaitFor(Log, "Item 'a1' copied"));

                // A control frame in the Method/Args shape, unlike the EventName shape of
                // RetryTransport.
                pipe.Write(StatusPipe.Frame("{\"Method\":\"RestartUpload\",\"Args\":{}}"));
                Assert.Contains("1 screenshots will be reuploaded", app.WaitFor(Log, "Reset upload done"));
                // Expects a second copy line for a1 after the reset, polled for up to 20 seconds.
                Assert.Equal(2, Count(WaitForCount(app, Log, "Item 'a1' copied", 2), "Item 'a1' copied"));
            }
            finally
            {
                // The share is created during the test, so it may not exist if an earlier step
                // failed.
                if (Directory.Exists(share)) Directory.Delete(share, true);
            }
        }

        [Fact]
        public void AnErrorGoesOutBeforeTheQueueStops()
        {
            // A path that is never created.
            var missing = Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid().ToString("N"));
            using var app = StatusPipe.Isolate(new QueueApp(NsfUploadTests.Upload(missing))).Start();
            using var pipe = new StatusPipe(app);

            Assert.Contains("ArchivingFolderPathNotFound", pipe.WaitFor("\"EventName\":\"Error\""));
            // The app has to exit within 20 seconds of sending the Error frame, and with exit code
            // 0.
            Assert.True(app.Process.WaitForExit(20000));
            Assert.Equal(0, app.Process.ExitCode);
        }

        [Fact]
        public void FramesAreReadByTheLengthTheyAnnounce()
        {
            using var app = StatusPipe.Isolate(new QueueApp()).Start();
            using var pipe = new StatusPipe(app);
            Assert.Contains("Queue started.", app.WaitFor(Log, "Queue started.")); // control messages are taken from then on

            // two frames in one write, the second cut inside its length header and finished by a later write
            var second = StatusPipe.Frame("{\"Method\":\"RestartUpload\",\"Args\":{}}");
            // One write carries the whole RetryTransport frame plus the first 2 of the 4 header
            // bytes of the second frame, so the reader has to hold a partial header.
            pipe.Write(StatusPipe.Frame("{\"EventName\":\"RetryTransport\"}").Concat(second.Take(2)).ToArray());
            // The pause lets the first write arrive and be processed on its own before the
            // remaining header bytes and body come.
            Thread.Sleep(300);
            pipe.Write(second.Skip(2).ToArray());

            Assert.Contains("Reset upload done", app.WaitFor(Log, "Reset upload done"));
            // Both control messages must have been handled, although the first was sent together
            // with a cut header.
            Assert.Contains("Received RetryTransport message", app.Read(Log));
        }

        [Fact]
        public void ControlMessagesAreToldApartByTheirKey()
        {
            // the pipe reads a status message first, then a QueueMessage: each must refuse the other's shape
            Assert.ThrowsAny<JsonException>(() => JsonConvert.DeserializeObject<QueueStatusMessage>("{\"Method\":\"RestartUpload\",\"Args\":{}}"));
            Assert.ThrowsAny<JsonException>(() => JsonConvert.DeserializeObject<QueueMessage>("{\"EventName\":\"StopQueue\"}"));
            // The enum value shows that an EventName frame binds to QueueStatusCode.
            Assert.Equal(QueueStatusCode.StopQueue, JsonConvert.DeserializeObject<QueueStatusMessage>("{\"EventName\":\"StopQueue\"}").EventName);
        }

        /// <summary>
        /// Counts non-overlapping occurrences from the length the replace removes. For example,
        /// "abab" with part "ab" is (4 - 0) / 2 = 2, and null text counts 0.
        /// </summary>
        internal static int Count(string text, string part) => text == null ? 0 : (text.Length - text.Replace(part, "").Length) / part.Length;

        internal static string WaitForCount(QueueApp app, string relative, string text, int count, int seconds = 20)
        {
            // Re-reads the file every 250 ms until the count is reached or the time runs out.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (Count(app.Read(relative), text) < count && DateTime.UtcNow < until) Thread.Sleep(250);
            // The file is returned even on timeout, so the caller's Assert shows what the log
            // held.
            return app.Read(relative);
        }
    }
}
