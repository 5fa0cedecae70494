/*
 * Reads the queue configuration file and turns it into a QueueSettings instance. Parse reads the
 * "Version" property with a case-insensitive match and binds the whole JSON object to the model
 * for that version. The model's FillSettings copies its values, turns folder strings into
 * directory objects through the injected file system, and builds the data upload section. Version
 * 2 derives a shared-folder upload from ArchivingFolder; version 3 reads a typed DataUpload block
 * whose shape depends on UploadType. The existence check and the read use System.IO.File directly.
 * The injected file system is only used to create directory objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Abstractions;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UiPath.ProcessDiscovery.Queue.Exceptions;
using UiPath.ProcessDiscovery.Queue.Extensions;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.Models;
using UiPath.Portal.Client.TaskMining.Models;
using Project = UiPath.Portal.Client.TaskMining.Models.Project;

namespace UiPath.ProcessDiscovery.Queue.Settings;

[ExcludeFromCodeCoverage]
public static class SettingParser
{
    private const string JsonConfigVersionPropertyName = "Version";

    public static QueueSettings Parse(string configFile, IFileSystem fs)
    {
        // Thrown outside the try block, so a missing file keeps its own error code instead of
        // being wrapped as a parse failure.
        if (!File.Exists(configFile))
        {
            throw new QueueException(QueueErrorCode.ConfigurationFileNotFound, $"Couldn't find queue settings file by path: \"{configFile}\"");
        }

        var fileContent = File.ReadAllText(configFile);
        try
        {
            var settings = new QueueSettings(fs);
            var jsonModel = JObject.Parse(fileContent);
            var versionProperty = jsonModel.Property(JsonConfigVersionPropertyName, StringComparison.InvariantCultureIgnoreCase);
            // A file without "Version" counts as version 1, which the switch rejects. A value that
            // cannot convert to int throws here and is wrapped below.
            var configVersion = versionProperty == null ? 1 : versionProperty.Value.Value<int>();
            switch (configVersion)
            {
                case 2:
                    // Binding the full object lets every property missing from the JSON keep the
                    // model's initializer default.
                    var jsonSettingsV2 = jsonModel.ToObject<QueueSettingsJsonV2>();
                    jsonSettingsV2.FillSettings(settings);
                    break;
                case 3:
                    var jsonSettingsV3 = jsonModel.ToObject<QueueSettingsJsonV3>();
                    jsonSettingsV3.FillSettings(settings);
                    break;
                default:
                    // Also lands in the catch below, so callers see FailedToParseConfigurationFile
                    // with this exception as the inner one.
                    throw new ArgumentOutOfRangeException(nameof(configVersion), $"Unsupported config version '{configVersion}' received.");
            }
            return settings;
        }
        catch (Exception e)
        {
            throw new QueueException(QueueErrorCode.FailedToParseConfigurationFile, "Couldn't read the settings correctly.", e);
        }
    }

    /// <summary>
    /// Version 2 layout: flat properties plus an optional ArchivingFolder that implies a network
    /// shared-folder upload.
    /// </summary>
    private class QueueSettingsJsonV2
    {
        [JsonProperty(JsonConfigVersionPropertyName)]
        public int Version { get; set; } = 2;

        public string? ProjectId { get; set; }

        public string? UserId { get; set; }

        public Dictionary<string, string> CommonParameters { get; set; } = new();

        /// <summary>
        /// Defaults to the current directory, so relative folder settings resolve from wherever the
        /// process runs.
        /// </summary>
        public string? BaseFolder { get; set; } = ".";

        public string? WorkingFolder { get; set; } = "Queue";

        public string? LogsFolder { get; set; } = "Logs";

        /// <summary>
        /// Left null or blank, this means no upload section is created.
        /// </summary>
        public string? ArchivingFolder { get; set; } = null;

        public bool SharedFolderIntermittentAccess { get; set; } = false;

        public bool ScanScreenshotsFolder { get; set; } = true;

        public bool DeleteOriginalImage { get; set; } = true;

        public bool AllowMultiInstances { get; set; }

        public int MaxRetryAttemptsOnStep { get; set; } = 3;

        public int MaxNumberOfConsecutiveFailedSteps { get; set; } = 3;

        /// <summary>
        /// Stored as whole seconds and converted to a TimeSpan in FillSettings.
        /// </summary>
        public int TimeBeforeStartProcessing { get; set; } = 30; // seconds

        public bool DeleteSkippedData { get; set; }

        public List<QueueStage>? Stages { get; set; }

        public void FillSettings(QueueSettings settings)
        {
            var fileSystem = settings.FileSystem;
            settings.ProjectId = ProjectId;
            settings.UserId = UserId;
            settings.Stages = Stages;
            // An explicit JSON null overrides the initializer, so it is replaced here with an
            // empty dictionary before "salt" is written into it.
            settings.CommonParameters = CommonParameters ?? new();
            settings.BaseDirectory = fileSystem.DirectoryInfo.FromDirectoryName(BaseFolder!);
            // The working folder is passed through MakeAbsolutePath with the base directory. An
            // explicit null leaves WorkingDirectory null, so GetWorkingDirectory falls back to its
            // default subfolder.
            settings.WorkingDirectory = WorkingFolder == null ? null : fileSystem.DirectoryInfo.FromDirectoryName(settings.BaseDirectory.MakeAbsolutePath(WorkingFolder));
            // Unlike the working folder, the logs folder is not combined with the base directory.
            settings.LogsDirectory = fileSystem.DirectoryInfo.FromDirectoryName(LogsFolder!);
            settings.ScanScreenshotsFolder = ScanScreenshotsFolder;
            settings.DeleteOriginalImage = DeleteOriginalImage;
            settings.AllowMultiInstances = AllowMultiInstances;
            settings.MaxRetryAttemptsOnStep = MaxRetryAttemptsOnStep;
            settings.MaxNumberOfConsecutiveFailedSteps = MaxNumberOfConsecutiveFailedSteps;
            settings.TimeBeforeStartProcessing = TimeSpan.FromSeconds(TimeBeforeStartProcessing);
            settings.DeleteSkippedData = DeleteSkippedData;
            // Overwrites any "salt" entry from the file with ProjectId. This must run after the
            // dictionary is assigned above, or the value would be lost.
            settings.CommonParameters["salt"] = ProjectId!;
            settings.DataUpload = this.BuildDataUploadSection(fileSystem);
        }

        /// <summary>
        /// Returns null when no archiving folder is set, or when it resolves to the same full path
        /// as the base folder's Ready subdirectory. The path comparison ignores case. Example:
        /// BaseFolder "C:\data" and ArchivingFolder "c:\DATA\" + ReadyDirectoryName gives no
        /// upload.
        /// </summary>
        private DataUpload? BuildDataUploadSection(IFileSystem fileSystem)
        {
            if (string.IsNullOrWhiteSpace(ArchivingFolder) ||
                string.Equals(fileSystem.DirectoryInfo.FromDirectoryName(ArchivingFolder!).FullName, 
                              fileSystem.DirectoryInfo.FromDirectoryName(BaseFolder!).GetSubDirectory(QueueConstants.ReadyDirectoryName).FullName, 
                              StringComparison.CurrentCultureIgnoreCase))
            {
                return null;
            }

            return new NetworkSharedFolderDataUpload
            {
                SharedFolder = fileSystem.DirectoryInfo.FromDirectoryName(ArchivingFolder!),
                SharedFolderIntermittentAccess = SharedFolderIntermittentAccess,
            };
        }
    }

    /// <summary>
    /// Version 3 layout: the same flat properties as version 2, but the upload is described by an
    /// explicit DataUpload block instead of ArchivingFolder.
    /// </summary>
    private class QueueSettingsJsonV3
    {
        [JsonProperty(JsonConfigVersionPropertyName)]
        public int Version { get; set; } = 3;

        public string? ProjectId { get; set; }

        public string? UserId { get; set; }

        public Dictionary<string, string> CommonParameters { get; set; } = new();

        public string? BaseFolder { get; set; } = ".";

        public string? WorkingFolder { get; set; } = "Queue";

        public string? LogsFolder { get; set; } = "Logs";

        public bool ScanScreenshotsFolder { get; set; } = true;

        public bool DeleteOriginalImage { get; set; } = true;

        public bool AllowMultiInstances { get; set; }

        public int MaxRetryAttemptsOnStep { get; set; } = 3;

        public int MaxNumberOfConsecutiveFailedSteps { get; set; } = 3;

        public int TimeBeforeStartProcessing { get; set; } = 30; // seconds

        public bool DeleteSkippedData { get; set; }

        public List<QueueStage>? Stages { get; set; }

        /// <summary>
        /// When the JSON has no DataUpload block, this default instance keeps UploadType at the
        /// enum's default value and Configuration at null.
        /// </summary>
        public DataUploadJson DataUpload { get; set; } = new();

        public void FillSettings(QueueSettings settings)
        {
            var fileSystem = settings.FileSystem;
            settings.ProjectId = ProjectId;
            settings.UserId = UserId;
            settings.Stages = Stages;
            settings.CommonParameters = CommonParameters ?? new();
            settings.BaseDirectory = fileSystem.DirectoryInfo.FromDirectoryName(BaseFolder!);
            settings.WorkingDirectory = WorkingFolder == null ? null : fileSystem.DirectoryInfo.FromDirectoryName(settings.BaseDirectory.MakeAbsolutePath(WorkingFolder));
            settings.LogsDirectory = fileSystem.DirectoryInfo.FromDirectoryName(LogsFolder!);
            settings.ScanScreenshotsFolder = ScanScreenshotsFolder;
            settings.DeleteOriginalImage = DeleteOriginalImage;
            settings.AllowMultiInstances = AllowMultiInstances;
            settings.MaxRetryAttemptsOnStep = MaxRetryAttemptsOnStep;
            settings.MaxNumberOfConsecutiveFailedSteps = MaxNumberOfConsecutiveFailedSteps;
            settings.TimeBeforeStartProcessing = TimeSpan.FromSeconds(TimeBeforeStartProcessing);
            settings.DeleteSkippedData = DeleteSkippedData;
            settings.CommonParameters["salt"] = ProjectId!;
            settings.DataUpload = this.DataUpload.AsDataUpload(settings.FileSystem);
        }

        /// <summary>
        /// Implements ISerializable so Newtonsoft binds it through the private serialization
        /// constructor. That constructor picks the concrete configuration type from UploadType,
        /// because the abstract base cannot be created directly.
        /// </summary>
        [Serializable]
        public sealed class DataUploadJson : ISerializable
        {
            public DataUploadType UploadType { get; set; }

            public DataUploadConfiguration? Configuration { get; set; }

            public DataUploadJson()
            {
            }

            private DataUploadJson(SerializationInfo info, StreamingContext context)
            {
                // UploadType is read first because it decides which concrete type the
                // Configuration value is deserialized into.
                UploadType = (DataUploadType)info.GetValue(nameof(UploadType), typeof(DataUploadType))!;

                switch (UploadType)
                {
                    // Leaves Configuration null; no configuration object is needed when there is
                    // no upload.
                    case DataUploadType.none:
                        return;
                    case DataUploadType.nsf:
                        // SerializationInfo.GetValue throws when the Configuration key is absent,
                        // so an nsf entry without configuration fails the whole parse.
                        Configuration = (NetworkSharedFolderDataUploadConfiguration)info.GetValue(nameof(Configuration), typeof(NetworkSharedFolderDataUploadConfiguration))!;
                        break;
                    case DataUploadType.continuous:
                    case DataUploadType.ondemand:
                        // Both direct modes share one configuration shape; they only differ in the
                        // runtime type built by AsDataUpload.
                        Configuration = (DirectDataUploadConfiguration)info.GetValue(nameof(Configuration), typeof(DirectDataUploadConfiguration))!;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            /// <summary>
            /// Writes UploadType as its name and leaves out Configuration when it is null, matching
            /// what the constructor expects to read back.
            /// </summary>
            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue(nameof(UploadType), UploadType.ToString());
                if (Configuration is not null)
                {
                    info.AddValue(nameof(Configuration), Configuration);
                }
            }

            /// <summary>
            /// Maps the parsed block to the runtime upload object, copying the shared base settings
            /// plus the mode-specific ones. The casts rely on the constructor having set
            /// Configuration to the subtype that matches UploadType.
            /// </summary>
            public DataUpload? AsDataUpload(IFileSystem fileSystem)
            {
                switch (UploadType)
                {
                    case DataUploadType.none:
                        return null;
                    case DataUploadType.nsf:
                    {
                        var config = (NetworkSharedFolderDataUploadConfiguration)Configuration!;
                        // A blank shared folder path turns the nsf mode into no upload instead of
                        // an error.
                        if (string.IsNullOrWhiteSpace(config.SharedFolderPath))
                        {
                            return null;
                        }

                        return new NetworkSharedFolderDataUpload
                        {
                            DeleteLocalAfterUpload = config.DeleteLocalAfterUpload,
                            MaxParallelUploads = config.MaxParallelUploads,
                            MaxFileUploadAttempts = config.MaxFileUploadAttempts,
                            ResultsBatching = config.ResultsBatching,
                            SharedFolder = fileSystem.DirectoryInfo.FromDirectoryName(config.SharedFolderPath),
                            SharedFolderIntermittentAccess = config.SharedFolderIntermittentAccess,
                        };
                    }
                    // The continuous and on-demand branches copy the same fields; only the created
                    // type differs.
                    case DataUploadType.continuous:
                    {
                        var config = (DirectDataUploadConfiguration)Configuration!;
                        return new ContinuousDirectDataUpload
                        {
                            DeleteLocalAfterUpload = config.DeleteLocalAfterUpload,
                            MaxParallelUploads = config.MaxParallelUploads,
                            MaxFileUploadAttempts = config.MaxFileUploadAttempts,
                            ResultsBatching = config.ResultsBatching,
                            ApiBaseUrl = config.ApiBaseUrl,
                            ApiVersion = config.ApiVersion,
                            Organization = config.Organization,
                            Tenant = config.Tenant,
                            Project = config.Project,
                            Dataset = config.Dataset,
                            PublicKey = config.PublicKey,
                            StudyId = config.StudyId,
                        };
                    }
                    case DataUploadType.ondemand:
                    {
                        var config = (DirectDataUploadConfiguration)Configuration!;
                        return new OnDemandDirectDataUpload
                        {
                            DeleteLocalAfterUpload = config.DeleteLocalAfterUpload,
                            MaxParallelUploads = config.MaxParallelUploads,
                            MaxFileUploadAttempts = config.MaxFileUploadAttempts,
                            ResultsBatching = config.ResultsBatching,
                            ApiBaseUrl = config.ApiBaseUrl,
                            ApiVersion = config.ApiVersion,
                            Organization = config.Organization,
                            Tenant = config.Tenant,
                            Project = config.Project,
                            Dataset = config.Dataset,
                            PublicKey = config.PublicKey,
                            StudyId = config.StudyId,
                        };
                    }
                    default:
                        // Reached only for enum values that have no name in DataUploadType, such
                        // as a cast integer.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Defaults for settings left out of the JSON: delete local data after upload, 10 parallel
        /// uploads, 5 attempts per file, batching enabled.
        /// </summary>
        public abstract class DataUploadConfiguration
        {
            public bool DeleteLocalAfterUpload { get; set; } = true;

            public int MaxParallelUploads { get; set; } = 10;

            public int MaxFileUploadAttempts { get; set; } = 5;

            public bool ResultsBatching { get; set; } = true;
        }

        public class DirectDataUploadConfiguration : DataUploadConfiguration
        {
            public string? ApiBaseUrl { get; set; }

            public string? ApiVersion { get; set; }

            public string? Organization { get; set; }

            public Tenant? Tenant { get; set; }

            public Project? Project { get; set; }

            public Dataset? Dataset { get; set; }

            public OrganizationPublicKey? PublicKey { get; set; }

            public Guid StudyId { get; set; }
        }

        public class NetworkSharedFolderDataUploadConfiguration : DataUploadConfiguration
        {
            public string? SharedFolderPath { get; set; }

            public bool SharedFolderIntermittentAccess { get; set; }
        }
    }
}
