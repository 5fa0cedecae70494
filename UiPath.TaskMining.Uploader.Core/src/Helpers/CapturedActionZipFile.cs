/*
 * Turns a captured-action zip on disk into two upload entries: the first ".jpg" screenshot, and a
 * new zip holding every other entry, CSV included. The shared ActionIdentifier combines the file
 * name without extension with the application type and timestamp from the CSV's second line. Both
 * entry names reuse the source file name with a new extension, encrypted or plain according to the
 * constructor flag. The source stream and archive are disposed before returning, so the entries
 * carry their own in-memory streams.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UiPath.TaskMining.Data.Abstractions;
using UiPath.TaskMining.Data.Csv;
using UiPath.TaskMining.Uploader.Core.Extensions;
using UiPath.TaskMining.Uploader.Core.Model;

namespace UiPath.TaskMining.Uploader.Core.Helpers
{
    /// <summary>
    /// Thrown when the archive has no CSV entry or no identifier can be read from it.
    /// </summary>
    public class InvalidCapturedActionZipFileException : Exception
    {
        public InvalidCapturedActionZipFileException()
        {
        }

        public InvalidCapturedActionZipFileException(string message) : base(message)
        {
        }

        public InvalidCapturedActionZipFileException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }


    public class CapturedActionZipFile
    {
        /// <summary>
        /// Timestamp formats with zero to six fractional-second digits; ParseExact tries each in
        /// turn. For example, "2021 03 05 14:02:07.123" matches the ".fff" form.
        /// </summary>
        private static readonly string[] DateFormats = new[]
        {
            "yyyy MM dd HH:mm:ss",
            "yyyy MM dd HH:mm:ss.f",
            "yyyy MM dd HH:mm:ss.ff",
            "yyyy MM dd HH:mm:ss.fff",
            "yyyy MM dd HH:mm:ss.ffff",
            "yyyy MM dd HH:mm:ss.fffff",
            "yyyy MM dd HH:mm:ss.ffffff",
        };

        private const string CsvExt = ".csv";
        private const string ScreenshotExt = ".jpg";
        private const string ZipExt = ".zip";
        private const string EncryptedExt = ".tmenc";
        private const string EncryptedZipExt = ".zip.tmenc";
        private const string EncryptedScreenshotExt = ".jpg.tmenc";

        private readonly string _filepath;
        private readonly bool _withEncryption;

        /// <summary>
        /// The flag changes only the output file names; this class does no encryption itself.
        /// </summary>
        public CapturedActionZipFile(string filepath, bool withEncryption = true)
        {
            _filepath         = filepath;
            _withEncryption   = withEncryption;
        }

        /// <summary>
        /// Only tests that the file exists; it reports completion at once rather than doing
        /// asynchronous work.
        /// </summary>
        public Task<bool> TryAccessAsync()
        {
           return Task.FromResult(File.Exists(_filepath));
        }

        public async Task<IList<CapturedActionUploadEntry>> LoadUploadEntriesAsync(CancellationToken cancellation = default)
        {
            using (var stream = await LoadStreamAsync(cancellation))
            {
                using (var zip = LoadZipArchive(stream))
                {
                    var zipEntries = zip.Entries;

                    var csvEntry = zipEntries.FirstWithExtension(CsvExt);
                    if (csvEntry == null)
                    {
                        throw new InvalidCapturedActionZipFileException("Csv entry is missing");
                    }


                    // The CSV is copied to memory before parsing, so the reader does not share the
                    // archive's entry stream.
                    using (var csvMemoryStream = await csvEntry.ToMemoryStreamAsync(cancellation))
                    {
                        var identifier = LoadActionIdentifier(csvMemoryStream);
                        if (identifier == null)
                        {
                            throw new InvalidCapturedActionZipFileException("Can not fetch identifier");
                        }

                        // Only the first ".jpg" entry becomes the screenshot; any further images
                        // are dropped because the filter below excludes all ".jpg" entries.
                        var screenshotEntry = zipEntries.FirstWithExtension(ScreenshotExt);

                        var nonImageEntries =
                            zipEntries.Where(e => !(e.Name.HasExtension(ScreenshotExt)));


                        var screenshotName = ScreenshotFileName();
                        var csvDataName = ZippedDataFileName();

                        // Both streams are built before the usings close the archive, so the
                        // returned entries stay readable after this method ends.
                        var screenshotStream = await screenshotEntry.ToMemoryStreamAsync(cancellation);
                        var newZipStream = await nonImageEntries.ToNewZipStreamAsync();

                        return new List<CapturedActionUploadEntry>
                        {
                            new CapturedActionUploadEntry(
                                screenshotName,
                                identifier,
                                CapturedActionEntryKind.Screenshot,
                                screenshotStream),

                            new CapturedActionUploadEntry(
                                csvDataName,
                                identifier,
                                CapturedActionEntryKind.ZippedData,
                                newZipStream),
                        };
                    }
                }
            }
        }

        /// <summary>
        /// A missing file throws FileNotFoundException. A null result from the timed read is
        /// treated as an access failure and throws a plain Exception.
        /// </summary>
        private async Task<Stream> LoadStreamAsync(CancellationToken cancellation)
        {
            if (!File.Exists(_filepath))
            {
                throw new FileNotFoundException("File " + _filepath + " not found", _filepath);
            }
            var stream = await _filepath.ReadWithTimeoutAsync(cancellation);
            if (stream == null)
            {
                throw new Exception("Failed to get access file \'" + _filepath + "\', possible problems with NSF connection");
            }
            return stream;
        }

        /// <summary>
        /// Reads the header line, then takes up to five values from the second line. A row with
        /// fewer than five values makes values[4] throw, and a timestamp that matches none of
        /// DateFormats throws FormatException. AssumeUniversal without AdjustToUniversal reads the
        /// time as UTC but returns it converted to local time.
        /// </summary>
        private ActionIdentifier LoadActionIdentifier(Stream stream)
        {
            var reader  = new CsvReader(stream);

            reader.ReadLine(); // Header is always on the first line
            var values = reader.ReadLine().Take(5).ToList(); // These should be on line 2
            var uniqueId = Path.GetFileNameWithoutExtension(_filepath);
            var applicationType = values[0];

             return new ActionIdentifier (
                DateTime.ParseExact(values[4], DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
                 applicationType,
                uniqueId);
        }

        /// <summary>
        /// Selects ".zip.tmenc" or ".zip" and lets NameWithNewExtension apply it to _filepath.
        /// </summary>
        private string ZippedDataFileName()
        {
            var extension = _withEncryption ? EncryptedZipExt : ZipExt;
            return _filepath.NameWithNewExtension(extension);
        }

        private string ScreenshotFileName()
        {
            var extension = _withEncryption ? EncryptedScreenshotExt : ScreenshotExt;
            return _filepath.NameWithNewExtension(extension);
        }

        /// <summary>
        /// leaveOpen is true, so disposing the archive leaves the stream to the caller's using
        /// block.
        /// </summary>
        private static ZipArchive LoadZipArchive(Stream stream)
        {
            return new ZipArchive(stream, ZipArchiveMode.Read, true);
        }
    }
}
