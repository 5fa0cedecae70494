/*
 * Models the JSON settings file. AppSettings mirrors its top-level keys, and the classes below
 * describe the AppData, Limits and Uploading sections, which are read both by Newtonsoft.Json and
 * by the options binding in App.
 */
using System;
using Newtonsoft.Json;
using UiPath.TaskMining.Uploader.App.Config;

namespace TaskMining.Uploader.App.Core.Model
{
    public class AppSettings
    {
        [JsonProperty("ServiceUrl")] public string ServiceUrl { get; set; }
        
        [JsonProperty("Auth")] public AuthConfig Auth { get; set; }

        [JsonProperty("Endpoints")] public EnvironmentConfig Endpoints { get; set; }

        [JsonProperty("AppData")] public AppDataConfig AppData { get; set; }

        [JsonProperty("Limits")] public LimitsConfig Limits { get; set; }

        [JsonProperty("Uploading")] public UploadingConfig Uploading { get; set; }
    }
}

namespace UiPath.TaskMining.Uploader.App.Config
{
    public class AppDataConfig
    {
        /// <summary>
        /// Holds the path as written, with environment variables unexpanded. ResolvedPath is
        /// ignored by JSON, so saving settings keeps only this raw form.
        /// </summary>
        public string BasePath { get; set; }

        /// <summary>
        /// BasePath with its environment variables expanded, as App.InitApplicationBasePath takes it for the logs.
        /// </summary>
        [JsonIgnore]
        public string ResolvedPath => string.IsNullOrEmpty(BasePath) ? BasePath : Environment.ExpandEnvironmentVariables(BasePath);
    }

    public class LimitsConfig
    {
        public uint MinAllowedActionsToUpload { get; set; }
        public uint EnoughActionsToUpload { get; set; }
    }

    public class UploadingConfig
    {
        public int MaxParallelUploads { get; set; }
        public uint MaxFileUploadAttempts { get; set; }
        public uint FailedFilesThreshold { get; set; }
    }
}
