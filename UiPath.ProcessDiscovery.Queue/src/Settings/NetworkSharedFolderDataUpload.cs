/*
 * Upload settings for a shared folder, with helpers that build the per-project, per-user archive
 * folders beneath it.
 */
using System.IO.Abstractions;
using Newtonsoft.Json;
using UiPath.ProcessDiscovery.Queue.Extensions;

namespace UiPath.ProcessDiscovery.Queue.Settings
{
    public class NetworkSharedFolderDataUpload : DataUpload
    {
        /// <summary>
        /// Not read from or written to JSON, so code must assign it after the settings are
        /// deserialized.
        /// </summary>
        [JsonIgnore]
        public IDirectoryInfo SharedFolder { get; set; }
        
        public bool SharedFolderIntermittentAccess { get; set; }
        
        /// <summary>
        /// Descends twice from SharedFolder: first into projectId (or userId when projectId is
        /// null, or "." when both are null), then into userId (or "."). For example, (null, "u1")
        /// descends into "u1" and then "u1" again.
        /// </summary>
        public IDirectoryInfo GetArchivingDirectory(string projectId, string userId)
            => SharedFolder
                .GetSubDirectory(projectId ?? userId ?? ".")
                .GetSubDirectory(userId ?? ".");
        
        /// <summary>
        /// The same archive folder, one level further down in the telemetry directory name.
        /// </summary>
        public IDirectoryInfo GetArchivingTelemetryDirectory(string projectId, string userId)
            => GetArchivingDirectory(projectId, userId)
                .GetSubDirectory(QueueConstants.TelemetryDirectoryName);

    }
}
