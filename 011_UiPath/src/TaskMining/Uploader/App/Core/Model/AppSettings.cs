using Newtonsoft.Json;
using UiPath.TaskMining.Uploader.App.Config;

namespace TaskMining.Uploader.App.Core.Model
{
    /// <summary>
    /// Mirrors the layout of appsettings.json. AppSettingsHelper writes this object back over the
    /// file, so any JSON key not declared on these classes is lost on that rewrite.
    /// </summary>
    public class AppSettings
    {
        [JsonProperty("ServiceUrl")] public string ServiceUrl { get; set; }
        
        [JsonProperty("Auth")] public AuthConfig Auth { get; set; }

        [JsonProperty("Endpoints")] public EnvironmentConfig Endpoints { get; set; }

        [JsonProperty("AppData")] public AppDataConfig AppData { get; set; }

        [JsonProperty("Limits")] public LimintsConfig Limits { get; set; }

        [JsonProperty("Uploading")] public UploadingConfig Uploading { get; set; }
    }

    public class AppDataConfig
    {
        public string BasePath { get; set; }
    }

    public class LimintsConfig
    {
        public int MinAllowedActionsToUpload { get; set; }
        public int EnoughActionsToUpload { get; set; }
    }

    public class UploadingConfig
    {
        public int MaxParallelUploads { get; set; }
        public int MaxFileUploadAttempts { get; set; }
        public int FailedFilesThreshold { get; set; }
    }
}
