using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using UiPath.TaskMining.Uploader.Core.Extensions;

namespace UiPath.TaskMining.Uploader.Core.Helpers
{
    /// <summary>
    /// Splits a captured action zip (the action's csv data, its screenshot and other entries) into the blobs uploaded for
    /// it: "&lt;name&gt;.zip.tmenc", a zip of every entry but the screenshot, and "&lt;name&gt;.jpg.tmenc", the screenshot.
    /// The stream is read from its start and left open.
    /// </summary>
    public static class TMZipFileHelper
    {
        private const string CsvExt = ".csv";
        private const string ScreenshotExt = ".jpg";
        private const string DataBlobExt = ".zip.tmenc";
        private const string ScreenshotBlobExt = ".jpg.tmenc";

        /// <summary>
        /// The file is a zip holding the action's csv data.
        /// </summary>
        public static bool CheckIsValidFile(string file, Stream stream)
        {
            try
            {
                using (var zip = Open(stream))
                {
                    return zip.Entries.FirstWithExtension(CsvExt) != null;
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        /// <summary>
        /// The blob names the file splits into; the flag is set for the screenshot.
        /// </summary>
        public static IEnumerable<(string Blob, bool IsImage)> LookupSplittableContent(string file, Stream stream)
        {
            using (var zip = Open(stream))
            {
                var blobs = new List<(string Blob, bool IsImage)> { (file.NameWithNewExtension(DataBlobExt), false) };
                if (zip.Entries.FirstWithExtension(ScreenshotExt) != null)
                {
                    blobs.Add((file.NameWithNewExtension(ScreenshotBlobExt), true));
                }

                return blobs;
            }
        }

        /// <summary>
        /// The content of each blob (named as LookupSplittableContent names it), in memory at position 0.
        /// </summary>
        public static async Task<IReadOnlyCollection<(string File, Stream Content)>> TrySplitFileContentAsync(string file, Stream stream)
        {
            using (var zip = Open(stream))
            {
                if (zip.Entries.FirstWithExtension(CsvExt) == null)
                {
                    throw new InvalidDataException($"'{file}' holds no action data");
                }

                var data = await zip.Entries.Where(e => !e.Name.HasExtension(ScreenshotExt)).ToNewZipStreamAsync().ConfigureAwait(false);
                var contents = new List<(string File, Stream Content)> { (file.NameWithNewExtension(DataBlobExt), data) };

                var screenshot = zip.Entries.FirstWithExtension(ScreenshotExt);
                if (screenshot != null)
                {
                    contents.Add((file.NameWithNewExtension(ScreenshotBlobExt), await screenshot.ToMemoryStreamAsync().ConfigureAwait(false)));
                }

                return contents;
            }
        }

        private static ZipArchive Open(Stream stream)
        {
            stream.Seek(0, SeekOrigin.Begin);
            return new ZipArchive(stream, ZipArchiveMode.Read, true);
        }
    }
}
