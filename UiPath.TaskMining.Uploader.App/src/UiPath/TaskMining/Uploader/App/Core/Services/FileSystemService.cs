/*
 * Checks that a directory exists, giving up after five seconds, then builds a directory source
 * whose filter accepts only non-empty .zip files last written no later than the moment of
 * resolution.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace UiPath.TaskMining.Uploader.App.Core.Services
{
    public class FileSystemService : IFileSystemService
    {
        public async Task<bool> DirectoryExists(string path)
        {
            // WhenAny yields whichever task finishes first, and the second await unwraps its bool.
            // On timeout the result is false, while the Directory.Exists call keeps running in the
            // background.
            return await await Task.WhenAny(
                Task.Run(() => Directory.Exists(path)),
                Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ => false));
        }

        public async Task<IDirectorySource> ResolveDirectory(string path)
        {
            if (!await DirectoryExists(path))
            {
                throw new ArgumentException("This is not a directory path", nameof(path));
            }

            // Taken once, so files written after resolution are skipped for the whole life of the
            // source.
            DateTime snapshotTime = DateTime.UtcNow;
            return new FileSystemDirectorySource(path, info => FilterFile(info, snapshotTime));
        }

        private bool FilterFile(FileInfo file, DateTime snapshotTime)
        {
            return Path.HasExtension(file.Name) &&
                   string.Equals(Path.GetExtension(file.Name), ".zip", StringComparison.InvariantCultureIgnoreCase) &&
                   file.Length > 0 &&
                   file.LastWriteTimeUtc <= snapshotTime;
        }
    }
}
