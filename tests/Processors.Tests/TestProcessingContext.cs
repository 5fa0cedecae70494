/*
 * Builds a throwaway processing context in its own temp folder. The constructor can draw text
 * lines into a PNG screenshot, and AddInputFile writes further inputs beside it, named by the
 * screenshot's id and the extension of each KnownFiles key. Processors read them back through
 * Handle streams, and ReadAll reads a processor's output file as text. Dispose releases the cached
 * image and deletes the folder with everything in it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TaskMining.Common.Extensions;
using UiPath.ProcessDiscovery.Queue.Interfaces;
using UiPath.ProcessDiscovery.Queue.Interfaces.Attributes;
using UiPath.ProcessDiscovery.Queue.Interfaces.Enums;

namespace Processors.Tests
{
    /// <summary>A screenshot and its files in a temp folder, as the queue hands them to a processor (also through the sandbox pipe).</summary>
    [Serializable]
    public sealed class TestProcessingContext : IProcessingContext, IDisposable
    {
        /// <summary>
        /// A fresh GUID per context keeps tests from sharing files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "Processors.Tests." + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The Bitmap is not serialized, so a deserialized copy loads it again from the PNG when
        /// InputImage is first read.
        /// </summary>
        [NonSerialized]
        private Bitmap _image;

        public TestProcessingContext(params string[] lines)
        {
            Directory.CreateDirectory(_folder);
            // Without lines no PNG is written, so InputImage has no file to load; such contexts
            // serve tests that supply their own input files.
            if (lines.Length > 0)
            {
                using var screenshot = DrawScreenshot(lines);
                screenshot.Save(ImagePath, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>
        /// One instance is shared by all tests, and its logger discards everything.
        /// </summary>
        public static IQueueServices Services { get; } = new QueueServices();

        public Bitmap InputImage => _image ??= new Bitmap(ImagePath);

        private string ImagePath => Path.Combine(_folder, InputImageId + ".png");

        public string InputImageId { get; } = "shot1";

        public IFileStreamHandle InputImageFileHandle => null;

        /// <summary>
        /// Temp files get GUID names, so they never match the shot1.* pattern that InputFiles
        /// lists.
        /// </summary>
        public IFileStreamHandle CreateTempFile() => new Handle(Path.Combine(_folder, Guid.NewGuid() + ".tmp"));

        public IFileStreamHandle GetInputFile(KnownFiles key)
        {
            var path = PathOf(key);
            // A missing input gives null rather than a handle, since Handle would create the file
            // when it is opened.
            return File.Exists(path) ? new Handle(path) : null;
        }

        public IReadOnlyCollection<(string name, IFileStreamHandle handle)> InputFiles
            => Directory.GetFiles(_folder, InputImageId + ".*").Select(x => (Path.GetFileName(x), (IFileStreamHandle)new Handle(x))).ToArray();

        public IReadOnlyDictionary<KnownMetadata, object> Metadata { get; } = new Dictionary<KnownMetadata, object>();

        public object GetMetadata(KnownMetadata key) => null;

        public void AddInputFile(KnownFiles key, string content) => File.WriteAllText(PathOf(key), content);

        public static string ReadAll(ProcessingOutput output, KnownFiles key)
        {
            using var reader = new StreamReader(output.Files[key].GetStream());
            return reader.ReadToEnd();
        }

        public void Dispose()
        {
            // The image goes first, because a Bitmap loaded from a path keeps the file open and
            // the folder delete could fail on it.
            _image?.Dispose();
            Directory.Delete(_folder, true);
        }

        private string PathOf(KnownFiles key) => Path.Combine(_folder, InputImageId + key.GetAttribute<AssociatedExtensionAttribute>().Extension);

        // black text lines on white, 24bpp as the queue's screenshots
        private static Bitmap DrawScreenshot(string[] lines)
        {
            // The height grows by 50 px per line plus 60 px of margin, so one line gives a 640×110
            // image with its text drawn at (20, 30).
            var bitmap = new Bitmap(640, 60 + 50 * lines.Length, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using var graphics = Graphics.FromImage(bitmap);
            using var font = new Font(FontFamily.GenericSansSerif, 16, GraphicsUnit.Pixel);
            graphics.Clear(Color.White);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
            for (var i = 0; i < lines.Length; i++)
            {
                graphics.DrawString(lines[i], font, Brushes.Black, 20, 30 + 50 * i);
            }

            return bitmap;
        }

        [Serializable]
        private sealed class Handle : IFileStreamHandle
        {
            private readonly string _path;

            public Handle(string path) => _path = path;

            /// <summary>
            /// Each call opens a new stream that the caller must dispose. OpenOrCreate lets a
            /// handle to a path that does not exist yet create the file on first use.
            /// </summary>
            public Stream GetStream() => new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }

        private sealed class QueueServices : IQueueServices
        {
            public ILogger Logger => NullLogger.Instance;
        }
    }
}
