/*
 * Finds zipped action files anywhere under a directory and reads from each only enough to identify
 * it: a user id and a creation date taken from the CSV header. EnumerateFiles filters *.zip paths
 * by the shape of their names. It then calls LoadActionIdentifier on each one, which unzips the
 * first CSV entry into memory through LoadCsvStream and parses the header's second line. Any
 * archive that cannot be opened, has no CSV entry or has an unparsable header gets a null
 * identifier and is left out of the result. Test and LoadActionFile reuse these same steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using UiPath.TaskMining.Data.Abstractions;
using UiPath.TaskMining.Data.Csv;

namespace UiPath.TaskMining.Data
{
    /// <summary>
    /// Provides methods for reading action files from a Database segment
    /// </summary>
    public class LegacyDatabaseSegment : IActionsSource
    {
        /// <summary>
        /// These parts make up the long name pattern: a date, then a 36-character id, then a
        /// nine-digit action index, joined by underscores.
        /// </summary>
        const string DatePartExpression = @"\d{4}_\d{2}_\d{2}";
        const string UserIdPartExpression = @"[a-zA-Z0-9]{8}-[a-zA-Z0-9]{4}-[a-zA-Z0-9]{4}-[a-zA-Z0-9]{4}-[a-zA-Z0-9]{12}";
        const string ActionIndexPartExpression = @"\d{9}";
        
        const string ShortActionFilenameSample = "000000001";
        
        const string LongActionFilenameSample = "yyyy_MM_dd_483f1da9-9fcb-4a28-9429-87eea7eabe4a_000000001";

        /// <summary>
        /// The lengths come from the samples: 9 for the short name and 57 for the long one (10 for
        /// the date, 36 for the id, 9 for the index, plus two underscores).
        /// </summary>
        static readonly int ShortActionFilenameLength = ShortActionFilenameSample.Length;
        static readonly int LongActionFilenameLength = LongActionFilenameSample.Length;
        /// <summary>
        /// Neither pattern is anchored, so each is paired with the exact length check in
        /// EnumerateFiles; for a nine-character name, the short pattern must cover every character.
        /// </summary>
        static readonly Regex ShortActionFilenameExpression = new Regex(ActionIndexPartExpression);
        static readonly Regex LongActionFilenameExpression = new Regex($"{DatePartExpression}_{UserIdPartExpression}_{ActionIndexPartExpression}");

        /// <summary>
        /// A header timestamp must be a space-separated date with a 24-hour time and zero to six
        /// fractional-second digits; a value with seven digits matches none of these, and the file
        /// is skipped.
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

        /// <summary>
        /// Tells whether the path holds action files that <see cref="EnumerateFiles"/> reads
        /// </summary>
        public bool Test(string path) => Directory.Exists(path) && EnumerateFiles(path).Count > 0;

        /// <summary>
        /// Enumerates the action files, loading only the ActionIdentifier while loading action files
        /// </summary>
        /// <param name="path">Search path</param>
        /// <returns>A list of found action files</returns>
        public Dictionary<string, ActionFile> EnumerateFiles(string path)
        {
            // Every subdirectory is searched, and each matching archive is opened and its header
            // parsed here, so the cost grows with the number of archives; Test pays this full cost
            // just to check for one.
            return Directory.EnumerateFiles(path, "*.zip", SearchOption.AllDirectories)
                            .Where(x =>
                            {
                                // select only files that have <int[9]> or <date_userid_int[9]> as filename
                                string filenameWithoutExtension = Path.GetFileNameWithoutExtension(x);
                                // A name of any other length is rejected before either regex runs.
                                if (filenameWithoutExtension.Length != ShortActionFilenameLength &&
                                    filenameWithoutExtension.Length != LongActionFilenameLength)
                                {
                                    return false;
                                }

                                return
                                    ShortActionFilenameExpression.IsMatch(filenameWithoutExtension) ||
                                    LongActionFilenameExpression.IsMatch(filenameWithoutExtension);
                            })
                            // map to ActionFile with ActionIdentifier
                            // this is the point where some actions might be excluded (due to I/O or data exceptions)
                            .Select(x =>
                            {
                                // A null identifier marks an archive that failed to open, had no
                                // CSV entry or had a bad header; the anonymous pair keeps the path
                                // for use as the dictionary key.
                                var actionIdentifier = LoadActionIdentifier(x);
                                if (actionIdentifier == null)
                                    return null;
                                return new { Path = x, ActionFile = new ActionFile(x, actionIdentifier) };
                            })
                            // there might be exclusions
                            .Where(x => x != null)
                            // now, since all failable operations are passed, simply return ones
                            .ToDictionary(x => x.Path, x => x.ActionFile);
        }

        /// <summary>
        /// Loads an action file
        /// </summary>
        /// <param name="path">Path to the compressed action file set</param>
        /// <returns>Loaded action file</returns>
        public IActionFile LoadActionFile(string path)
        {
            // The identifier is passed on exactly as returned, including null when the header
            // cannot be read.
            return new ActionFile(path, LoadActionIdentifier(path));
        }

        /// <summary>
        /// Loads an action identifier from a legacy database segment
        /// </summary>
        /// <param name="path">Path to the compressed action file set (commonly *.zip)</param>
        /// <returns>Loaded action identifier</returns>
        static ActionIdentifier LoadActionIdentifier(string path)
        {
            Stream cs;
            try
            {
                // Any exception from opening or unzipping the archive is swallowed and reported as
                // null, so one bad archive does not stop enumeration.
                cs = LoadCsvStream(path);
            }
            catch
            {
                return null;
            }

            if (cs == null)
                return null;

            var reader = new CsvReader(cs);
            // The second line holds the values; its first token is the user id and its fifth token
            // is the creation date.
            var dummyLine = reader.ReadLine();      // `sep=,` - skip
            var headerLine = 
                reader.ReadLine()
                      .Take(5)
                      .ToList();            // CSV     - read just the first five tokens

            // The model key is the file name without its extension, for example 000000001 for
            // 000000001.zip.
            var dummyModelKey = Path.GetFileNameWithoutExtension(path);     // file name as dummy ModelKey
            // The file is rejected if the line has fewer than five tokens or if the fifth token
            // fits no entry of DateFormats; a parsed time with no offset is taken as UTC.
            if (headerLine.Count < 5 ||
                !DateTime.TryParseExact(headerLine[4], DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var creationDate))
                return null;
            var userId = headerLine[0];

            return new ActionIdentifier(creationDate, userId, dummyModelKey);
        }

        /// <summary>
        /// Loads a `MemoryStream` that represents the action file CSV 
        /// </summary>
        /// <param name="file">File path</param>
        /// <returns>Loaded `MemoryStream`, or `null`</returns>
        public static Stream LoadCsvStream(string file)
        {
            // The CSV is copied whole into memory so the returned stream stays readable after the
            // using blocks close the file and the archive.
            var cs = new MemoryStream();
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            using (var archive = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                // select CSV file entry from zip archive
                var entry = archive.Entries.FirstOrDefault(x => Path.HasExtension(x.Name) && string.Equals(Path.GetExtension(x.Name), ".csv", StringComparison.InvariantCultureIgnoreCase));
                // An archive with no CSV entry gives null, which LoadActionIdentifier treats as a
                // file to skip.
                if (entry == null)
                    return null;

                entry.Open().CopyTo(cs);

                // reset stream to its beginning
                cs.Seek(0, SeekOrigin.Begin);    // rewind

                // The caller takes ownership of the returned stream.
                return cs;
            }
        }
    }
}
