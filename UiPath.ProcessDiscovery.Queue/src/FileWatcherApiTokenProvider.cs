/*
 * Keeps an API token and proxy settings loaded from the recorder settings JSON file and reloads
 * them whenever that file is created or written, and every 30 minutes. Initialize builds the file
 * watcher and timer and performs the first load, and Start must follow it to enable both. Every
 * reload path goes through ReloadApiToken, which replaces the shared _accessData and _actualToken
 * and returns true only when the token string has changed. ApiTokenUpdated is raised only on that
 * true result.
 */
using UiPath.ProcessDiscovery.Queue.Settings;
using System.IO.Abstractions;
using Microsoft.Extensions.Logging;
using TaskMining.Common;
using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;
using Newtonsoft.Json;
using System.IO;
using System;
using System.Threading.Tasks;
using TaskMining.FileSystemWatcher;
using AdysTech.CredentialManager;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace UiPath.ProcessDiscovery.Queue
{
    public class FileWatcherApiTokenProvider: IApiTokenProvider, IQueueService
    {
        /// <summary>
        /// The timer takes milliseconds: 30 * 60 * 1000 = 1,800,000 ms.
        /// </summary>
        private static double RELOAD_TOKEN_INTERVAL = 30 * 60 * 1000;   //30 min

        private readonly IQueueSettings _settings;
        private readonly ILogger<FileWatcherApiTokenProvider> _logger;
        private IFileSystemWatcher _fileWatcher;
        private IFileInfo _tokenFile;
        /// <summary>
        /// Starts empty, so GetApiToken returns an empty token until a load succeeds.
        /// </summary>
        private string _actualToken = "";
        private AccessData _accessData;
        private Timer _reloadTokenTimer;

        public FileWatcherApiTokenProvider(IQueueSettings settings, ILogger<FileWatcherApiTokenProvider> logger)
        {
            _settings = settings;
            _logger = logger;
        }

        public Result Initialize()
        {
            _tokenFile = _settings.RecorderSettings;
            var path = _tokenFile.DirectoryName;

            // The watcher covers the settings file's folder, and the filter below narrows it to
            // that one file. The callback passed here reacts to file creation, and the Changed
            // handler attached below covers writes to the existing file.
            _fileWatcher = new FileWatcher()
                .Create(
                    _settings.FileSystem,
                    path,
                    OnFileChangedEvent,
                    OnFileChangedErrorEvent
                );

            _fileWatcher.Filter = _tokenFile.Name;
            _fileWatcher.NotifyFilter = NotifyFilters.LastWrite;
            _fileWatcher.IncludeSubdirectories = false;
            _fileWatcher.Changed += OnTokenFileChanged;

            // The existence check comes after the watcher is built; when the file is missing, no
            // timer is created and no token is loaded.
            if (!_tokenFile.Exists)
                return Result.Failure("Setting file not found");

            _reloadTokenTimer = new Timer
            {
                Interval = RELOAD_TOKEN_INTERVAL
            };

            _reloadTokenTimer.Elapsed += OnTokenTimedReloadEvent;
            _reloadTokenTimer.AutoReset = true;

            // The first load runs synchronously; its return value is ignored and no
            // ApiTokenUpdated is raised for it.
            ReloadApiToken();

            return Result.Success();
        }

        public Task<Result> Start()
        {
            _fileWatcher.EnableRaisingEvents = true;
            _reloadTokenTimer.Enabled = true;
            return Result.Success();
        }

        public event EventHandler ApiTokenUpdated;

        public string GetApiToken(bool includeScheme = false)
        {
            // With includeScheme the value is ready for a bearer Authorization header, for example
            // "Bearer abc".
            return includeScheme ? $"Bearer {_actualToken}" : _actualToken;
        }

        public Proxy GetProxySettings()
        {
            return _accessData.Proxy;
        }

        public bool IsProxyEnabled()
        {
            // Returns false before any successful load or when the file has no proxy section.
            return _accessData?.Proxy != null && _accessData.Proxy.IsEnabled;
        }

        private void OnFileChangedEvent(FileChangedEvent e)
        {
            // Only creation counts here, as when the file is replaced by delete-and-create; writes
            // to the existing file reach OnTokenFileChanged instead.
            if (ChangeType.Created != e.ChangeType)
                return;

            _logger.LogInformation("Change event fired for token file");
            if (ReloadApiToken())
                ApiTokenUpdated?.Invoke(this, EventArgs.Empty);
        }

        [ExcludeFromCodeCoverage]
        private void OnFileChangedErrorEvent(ErrorEventArgs e)
        {
            _logger.LogError(e.GetException(), "Error while changed event filed");
        }

        private void OnTokenFileChanged(object sender, FileSystemEventArgs e)
        {
            _logger.LogInformation("token file has been changed event fired");
            if (ReloadApiToken())
                ApiTokenUpdated?.Invoke(this, EventArgs.Empty);
        }

        [ExcludeFromCodeCoverage]
        private void OnTokenTimedReloadEvent(object source, ElapsedEventArgs e)
        {
            _logger.LogInformation("try to reload token by timer");
            if (ReloadApiToken())
                ApiTokenUpdated?.Invoke(this, EventArgs.Empty);
        }

        private bool ReloadApiToken()
        {
            try
            {
                _tokenFile.Refresh();
                
                string tokenFileContent;

                // Refresh clears cached file state before opening. FileShare.ReadWrite lets the
                // read succeed while another process still has the file open for writing.
                using (var reader = new StreamReader(_tokenFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    tokenFileContent = reader.ReadToEnd();
                }

                var accessData = JsonConvert.DeserializeObject<AccessData>(tokenFileContent);

                // The password is looked up only when the proxy is enabled and requires
                // authentication; otherwise the deserialized proxy data is kept as it is.
                if (accessData.Proxy != null &&
                    accessData.Proxy.IsEnabled &&
                    accessData.Proxy.AuthIsEnabled)
                {
                    accessData.Proxy.Password = GetProxyPassword(accessData.AppName, accessData.Proxy.Username);
                }

                // Access data is replaced even when the token is unchanged, so proxy changes take
                // effect without an event.
                _accessData = accessData;

                if (string.Equals(_actualToken, accessData.ApiToken))
                {
                    _logger.LogInformation($"New token is the same as previous");
                    return false;
                }

                _actualToken = accessData.ApiToken;
                _logger.LogInformation("The token has been changed");

                return true;
            }
            catch (System.IO.IOException)
            {
                _logger.LogError($"Failed get access to token file");
                return false;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to load api token from file");
                return false;
            }
        }

        [ExcludeFromCodeCoverage]
        private string GetProxyPassword(string appName, string proxyUserName)
        {
            //Constructs credentials identifier from application id and proxy username, in case different users use the same proxy.
            var credentialsIdentifier = $"{appName}/{proxyUserName}";
            // Credentials are looked up under "app/user", for example "appName/proxyUser".
            var networkCredentials = CredentialManager.GetCredentials(credentialsIdentifier);
            if (networkCredentials?.Password == null)
            {
                return "";
            }

            // The stored password is turned into UTF-16 bytes, those bytes are read as UTF-8 text,
            // that text is Base64-decoded, and the resulting bytes are decoded as UTF-8.
            var base64EncodedBytes = Convert.FromBase64String(Encoding.UTF8.GetString(Encoding.Unicode.GetBytes(networkCredentials.Password)));

            return Encoding.UTF8.GetString(base64EncodedBytes);
        }
    }
}
