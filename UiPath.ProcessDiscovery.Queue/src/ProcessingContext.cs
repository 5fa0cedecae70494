/*
 * Gives processing steps a view of one queued screenshot: its id, its metadata, the screenshot
 * file, other input files and scratch files. Paths come from the queue settings for the item.
 * Input files are looked up first in the processing directory and then in the capturing directory.
 * Each file is handed out as a handle that opens a stream only when asked. The screenshot bitmap
 * is decoded on first use and disposed with the context, and the context can be serialized as
 * paths plus the file system's type and rebuilt from them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Runtime.Serialization;
using TaskMining.Common.Extensions;
using UiPath.ProcessDiscovery.Queue.Extensions;
using UiPath.ProcessDiscovery.Queue.Interfaces;
using UiPath.ProcessDiscovery.Queue.Interfaces.Attributes;
using UiPath.ProcessDiscovery.Queue.Interfaces.Enums;
using UiPath.ProcessDiscovery.Queue.Settings;
using FileMode = System.IO.FileMode;

namespace UiPath.ProcessDiscovery.Queue
{
    [Serializable]
    [ExcludeFromCodeCoverage]
    public class ProcessingContext : IProcessingContext, IDisposable, ISerializable
    {
        /// <summary>
        /// Built once per process from every KnownFiles value, mapping it to the lower-cased
        /// extension of its AssociatedExtension attribute; GetInputFile appends this to the
        /// screenshot id to form a file name.
        /// </summary>
        private static readonly IReadOnlyDictionary<KnownFiles, string> KnownFileToExtensionRegistry =
            Enum
                .GetValues(typeof(KnownFiles)).Cast<KnownFiles>()
                .ToDictionary(x => x,
                    x => x.GetAttribute<AssociatedExtensionAttribute>().Extension.ToLowerInvariant());

        private readonly Lazy<Bitmap>                          _inputImageLazy;
        private readonly IDirectoryInfo                        _tempDirectory;
        private readonly IDirectoryInfo                        _processingDirectory;
        private readonly IDirectoryInfo                        _capturingDirectory;
        private readonly IReadOnlyDictionary<KnownMetadata, object> _metadata;
        private readonly IFileInfo                             _screenshotFile;
        private readonly IFileSystem                           _fs;

        /// <summary>
        /// The temp directory is created here, so building a context touches the disk; the
        /// screenshot itself is not opened until InputImage or the handle's stream is used.
        /// </summary>
        public ProcessingContext(
            QueueItem      queueItem,
            IQueueSettings settings)
        {
            InputImageId         = queueItem.Screenshot.ScreenshotId;
            _metadata            = queueItem.Metadata;
            _fs                  = settings.FileSystem;
            _screenshotFile      = settings.GetScreenshotPath(queueItem);
            _capturingDirectory  = settings.GetCapturedDirectory(queueItem);
            _processingDirectory = settings.GetProcessingDirectory(queueItem);
            _tempDirectory       = settings.GetTempDirectory(queueItem);
            _tempDirectory.Create();
            
            _inputImageLazy =
                new Lazy<Bitmap>(() =>
                                               LoadBitmap(_screenshotFile));
            InputImageFileHandle = new FileStreamHandle(_screenshotFile, writable: false);
        }

        public IFileStreamHandle InputImageFileHandle { get; }
        public Bitmap InputImage => _inputImageLazy.Value;
        public string InputImageId { get; }

        /// <summary>
        /// Each call returns a handle to a new .tmp file named by a fresh GUID in the temp
        /// directory; because the handle is writable, the file is created only when its stream is
        /// first requested.
        /// </summary>
        public IFileStreamHandle CreateTempFile()
        {
            return new FileStreamHandle(_tempDirectory, $"{Guid.NewGuid()}.tmp", writable: true);
        }

        /// <summary>
        /// The processing directory wins over the capturing directory when both hold the file;
        /// returns null when neither does.
        /// </summary>
        public IFileStreamHandle GetInputFile(KnownFiles key)
        {
            var inputFilepart = InputImageId + KnownFileToExtensionRegistry[key];

            var filePath = _processingDirectory.GetFile(inputFilepart);
            if (filePath.Exists)
            {
                return new FileStreamHandle(filePath, writable: false);
            }

            var capturePath = _capturingDirectory.GetFile(inputFilepart);
            if (capturePath.Exists)
            {
                return new FileStreamHandle(capturePath, writable: false);
            }

            return null;
        }

        public IReadOnlyCollection<(string name, IFileStreamHandle handle)> InputFiles
            => LookupAvailableFiles();

        public IReadOnlyDictionary<KnownMetadata, object> Metadata => _metadata;

        /// <summary>
        /// Returns null when the key is absent, because TryGetValue leaves the default value.
        /// </summary>
        public object GetMetadata(KnownMetadata key)
        {
            Metadata.TryGetValue(key, out var result);
            return result;
        }
        
        /// <summary>
        /// Files from both directories are keyed by lower-cased extension, and the processing
        /// directory is enumerated second, so it overrides: with capture/a.jpg and
        /// processing/a.jpg, only the processing copy is returned. Each extension yields at most
        /// one file, whatever its name, and the directories are enumerated again on every read of
        /// InputFiles.
        /// </summary>
        private IReadOnlyCollection<(string name, IFileStreamHandle handle)> LookupAvailableFiles()
        {
            var foundFiles = new Dictionary<string, IFileInfo>();
            var enumerable = _capturingDirectory.EnumerateFiles().Concat(_processingDirectory.EnumerateFiles());
            foreach (var file in enumerable)
            {
                var extension = file.Extension.ToLowerInvariant();
                foundFiles[extension] = file;
            }

            return foundFiles.Values.Select(file =>
                                                (file.Name, (IFileStreamHandle)new FileStreamHandle(file, writable: false)))
                             .ToArray();
        }

        /// <summary>
        /// Redraws the image onto a new 24-bit RGB bitmap over a white background, so any
        /// transparency becomes white and every step sees one pixel format. The original is
        /// disposed at once, releasing the file it was read from; the caller owns the returned
        /// bitmap.
        /// </summary>
        private Bitmap LoadBitmap(IFileInfo file)
        {
            using var originalBitmap = new Bitmap(file.FullName);
            var newBitmap = new Bitmap(
                originalBitmap.Width,
                originalBitmap.Height,
                PixelFormat.Format24bppRgb);
            using var g = Graphics.FromImage(newBitmap);
            g.Clear(Color.White);
            g.DrawImage(originalBitmap, 0, 0, originalBitmap.Width, originalBitmap.Height);
            return newBitmap;
        }

        /// <summary>
        /// Disposes the bitmap only if it was loaded, so disposing never forces a decode.
        /// </summary>
        public void Dispose()
        {
            if (_inputImageLazy.IsValueCreated)
            {
                _inputImageLazy.Value.Dispose();
            }
        }

        /// <summary>
        /// Stores paths as strings and the file system as its Type, so the deserializing side must
        /// be able to construct that type without arguments; the loaded bitmap is not stored.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(nameof(Metadata), Metadata);
            info.AddValue(nameof(InputImageId), InputImageId);
            info.AddValue(nameof(_fs), _fs.GetType());
            info.AddValue(nameof(_screenshotFile), _screenshotFile.FullName);
            info.AddValue(nameof(_capturingDirectory), _capturingDirectory.FullName);
            info.AddValue(nameof(_processingDirectory), _processingDirectory.FullName);
            info.AddValue(nameof(_tempDirectory), _tempDirectory.FullName);
        }

        /// <summary>
        /// Rebuilds the same state from the stored paths; unlike the public constructor it does not
        /// create the temp directory, and the bitmap is loaded again on demand.
        /// </summary>
        protected ProcessingContext(
            SerializationInfo info,
            StreamingContext context)
        {
            InputImageId = info.GetString(nameof(InputImageId));
            _metadata = (IReadOnlyDictionary<KnownMetadata, object>)info.GetValue(nameof(Metadata), typeof(IReadOnlyDictionary<KnownMetadata, object>));
            Type fsType  = (Type)info.GetValue(nameof(_fs), typeof(Type));
            _fs = (IFileSystem)
                Activator.CreateInstance(fsType);

            _screenshotFile      = _fs.FileInfo.FromFileName(info.GetString(nameof(_screenshotFile)));
            _capturingDirectory  = _fs.DirectoryInfo.FromDirectoryName(info.GetString(nameof(_capturingDirectory)));
            _processingDirectory = _fs.DirectoryInfo.FromDirectoryName(info.GetString(nameof(_processingDirectory)));
            _tempDirectory       = _fs.DirectoryInfo.FromDirectoryName(info.GetString(nameof(_tempDirectory)));
            _inputImageLazy =
                new Lazy<Bitmap>(() =>
                                               LoadBitmap(_screenshotFile));
            InputImageFileHandle = new FileStreamHandle(_screenshotFile, writable: false);
        }

        /// <summary>
        /// Pairs a file with a read-only or writable mode and defers opening it until GetStream.
        /// </summary>
        [Serializable]
        private class FileStreamHandle : IFileStreamHandle, ISerializable
        {
            private readonly IFileInfo _file;
            private readonly bool      _writable;

            public FileStreamHandle(IDirectoryInfo directory, string filename, bool writable)
            {
                _writable = writable;
                _file =     directory.GetFile(filename);
            }

            public FileStreamHandle(IFileInfo file, bool writable)
            {
                _writable = writable;
                _file     = file;
            }


            /// <summary>
            /// Refresh makes Exists reflect the disk now rather than when the handle was made. An
            /// existing file opens read-only, or read-write without truncation. A missing file is
            /// created if the handle is writable; otherwise InvalidOperationException is thrown.
            /// </summary>
            public Stream GetStream()
            {
                _file.Refresh();
                if (_file.Exists)
                {
                    if (!_writable)
                    {
                        return _file.OpenRead();
                    }

                    return _file.Open(FileMode.Open, FileAccess.ReadWrite);
                }

                if (!_writable)
                {
                    throw new InvalidOperationException();
                }

                return _file.Create();
            }

            /// <summary>
            /// Mirrors GetObjectData below: recreates the file system from its stored type and
            /// looks the file up by its full path.
            /// </summary>
            private FileStreamHandle(SerializationInfo info, StreamingContext context)
            {
                var fs = (IFileSystem)
                    Activator.CreateInstance((Type)info.GetValue("_fs", typeof(Type)));
                _file     = fs.FileInfo.FromFileName(info.GetString("_file"));
                _writable = info.GetBoolean("_writable");
            }

            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue(   "_fs", _file.FileSystem.GetType());
                info.AddValue(   "_writable", _writable);
                info.AddValue(   "_file", _file.FullName);
            }
        }
    }
    
    
}
