/*
 * Records each upload's email, directory, study name and UTC time as JSON in the configured
 * AppData folder: history.json keeps the full list, and last-upload.json holds only the latest
 * entry. TryLoadLastEntry reads the latest entry once and caches it. TryAddFromStore takes the
 * values from an AppStore, appends them to the history, rewrites both files and updates that
 * cache. Read and write failures are logged and turned into null or false rather than thrown, and
 * all writes in the process pass through one static lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using UiPath.TaskMining.Uploader.App.Config;

namespace UiPath.TaskMining.Uploader.App.Core.Services
{
    public class UploadHistoryEntry
    {
        public DateTime Timestamp { get; set; }
        public string Email { get; set; }
        public string Directory { get; set; }
        public string StudyName { get; set; }
    }

    public class UploadHistory
    {
        public List<UploadHistoryEntry> Entries { get; set; } = new List<UploadHistoryEntry>();
    }

    public class UploadHistoryService
    {
        private const string UploadHistoryFile = "history.json";
        private const string LastEntryFile = "last-upload.json";

        /// <summary>
        /// Static, so writes from separate service instances are serialized as well.
        /// </summary>
        private static readonly object SyncRoot = new object();

        private readonly ILogger<UploadHistoryService> _logger;
        private UploadHistoryEntry _entry;
        /// <summary>
        /// Needed because _entry is null both before loading and after a load that found nothing;
        /// either way the file is read at most once.
        /// </summary>
        private bool _entryLoadAttempted;
        private IConfiguration _config;
        /// <summary>
        /// Re-read from configuration on each access; null when there is no AppData section.
        /// </summary>
        private string BasePath => _config.GetSection("AppData").Get<AppDataConfig>()?.ResolvedPath;

        public UploadHistoryService(IConfiguration config, ILogger<UploadHistoryService> logger)
        {
            _logger = logger;
            _config = config;
        }

        public async Task<UploadHistoryEntry> TryLoadLastEntry()
        {
            if (_entryLoadAttempted)
            {
                return _entry;
            }

            _entryLoadAttempted = true;
            _entry = await TryReadFile<UploadHistoryEntry>(LastEntryFile);

            return _entry;
        }

        public async Task<bool> TryAddFromStore(AppStore store)
        {
            string email = store?.Email;
            string directory = store?.Directory;
            string studyName = store?.StudyName;

            // Nothing is written unless the base path and all three store values are non-blank;
            // for example, a store with no chosen study returns false.
            if (string.IsNullOrWhiteSpace(BasePath) || string.IsNullOrWhiteSpace(email)
                                                   || string.IsNullOrWhiteSpace(directory)
                                                   || string.IsNullOrWhiteSpace(studyName))
            {
                return false;
            }

            UploadHistory history = await TryReadFile<UploadHistory>(UploadHistoryFile);
            // a history that is there but cannot be read is kept, not overwritten with this entry alone
            bool historyUnreadable = history == null && File.Exists(GetFilePath(UploadHistoryFile));

            if (history == null)
            {
                history = new UploadHistory();
            }

            // The cache is updated before writing, so TryLoadLastEntry returns this entry even if
            // both writes fail.
            _entryLoadAttempted = true;
            _entry = new UploadHistoryEntry
            {
                Email = email,
                Directory = directory,
                StudyName = studyName,
                Timestamp = DateTime.UtcNow
            };
            history.Entries.Add(_entry);

            // This result is ignored; the returned bool reports only on the history file.
            await TryWriteFile(LastEntryFile, _entry);

            // The && short-circuits, so an unreadable history file is never written over, and
            // false is returned.
            return !historyUnreadable && await TryWriteFile(UploadHistoryFile, history);
        }

        /// <summary>
        /// Runs synchronously despite its async signature. The entered flag ensures Exit is called
        /// only when Enter actually took the lock.
        /// </summary>
        private async Task<bool> TryWriteFile<T>(string file, T model)
        {
            string path = GetFilePath(file);

            if (path == null)
            {
                return false;
            }

            bool entered = false;

            try
            {
                Monitor.Enter(SyncRoot, ref entered);
                string json = JsonConvert.SerializeObject(model);
                // Replaces the whole file, so each added entry rewrites every earlier entry in
                // history.json.
                File.WriteAllText(path, json);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to write file '{path}'");
                return false;
            }
            finally
            {
                if (entered)
                {
                    Monitor.Exit(SyncRoot);
                }
            }
        }

        /// <summary>
        /// Returns default for a missing path, a missing file, or an I/O or JSON error, so the
        /// value alone cannot tell these apart; TryAddFromStore checks File.Exists to do so.
        /// Reading does not take SyncRoot.
        /// </summary>
        private async Task<T> TryReadFile<T>(string filename)
        {
            string path = GetFilePath(filename);

            if (path == null)
            {
                return default;
            }

            try
            {
                if (!File.Exists(path))
                {
                    return default;
                }

                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to read file '{filename}'");
                return default;
            }
        }

        /// <summary>
        /// Without a base path the bare name is returned, which resolves against the process
        /// working directory. The folder is created on demand; if that fails, null is returned and
        /// the read or write reports default or false.
        /// </summary>
        private string GetFilePath(string filename)
        {
            if (string.IsNullOrEmpty(BasePath))
            {
                return filename;
            }

            try
            {
                if (!Directory.Exists(BasePath))
                {
                    Directory.CreateDirectory(BasePath);
                }
                return Path.Combine(BasePath, filename);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to resolve path for file '{filename}'");
                return null;
            }
        }
    }
}
