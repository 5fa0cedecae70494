/*
 * Holds the per-upload state shared by the uploader: clients built from the stored authority and
 * environment endpoints, the study, project and dataset identities, the public key and, once
 * UseKey has run, an Aes instance. It keeps progress counters that are updated through Interlocked
 * so concurrent workers can report. It decides whether a local file was already uploaded by
 * mapping it to its storage name and looking that name up in Uploaded. Files in a folder named
 * "ready" count as queue data, and their storage names come from ActionFile records loaded at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using UiPath.Portal.Client;
using UiPath.Portal.Client.AiFabric;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.TaskMining;
using UiPath.Portal.Client.TaskMining.Models;
using UiPath.TaskMining.Data;
using UiPath.TaskMining.Data.Abstractions;
using UiPath.TaskMining.Uploader.App.Config;
using UiPath.TaskMining.Uploader.App.Core.Helpers;
using UiPath.TaskMining.Uploader.App.Core.Model;
using UiPath.TaskMining.Uploader.App.Core.Services;
using UiPath.TaskMining.Uploader.Core.Helpers;

namespace UiPath.TaskMining.Uploader.App
{
    public class UploadQueueContext
    {
        private int _uploadedCount;
        private int _failedFiles;
        private int _filesInStudy;
        /// <summary>
        /// Maps a file path to its ActionFile. It is filled only in ready-folder mode and stays
        /// null otherwise.
        /// </summary>
        private readonly Dictionary<string, ActionFile> _actionsSource;
        private bool _isInQueueReadyFolder;

        /// <summary>
        /// Throws when store or its UploadSource is null. The folder used for mode detection is
        /// that of the first fetched file if it exists on disk, else dataDirectory.Path. Uploaded
        /// is seeded only with existing names ending in ".zip.tmenc".
        /// </summary>
        public UploadQueueContext(AppStore store, EnvironmentConfig environment, IDirectorySource dataDirectory)
        {
            if (store == null)
            {
                throw new ArgumentNullException(nameof(store));
            }

            if (store.UploadSource == null)
            {
                throw new ArgumentException("Upload source is not set", nameof(store));
            }

            UserAuthority auth = store.Authority;

            PortalAuthority portalAuthority = new PortalAuthority(store.HttpHandler, auth.Organization.LogicalName, auth.Tenant.LogicalName);
            AifEndpoints aifEndpoints = new AifEndpoints(environment.AiCenterService);
            TaskMiningEndpoints taskMiningEndpoints = new TaskMiningEndpoints(environment.TaskMiningService);

            Email = store.Email;
            StudyName = store.StudyName;
            AifClient = new AifClient(portalAuthority, aifEndpoints);
            TaskMiningClient = new TaskMiningClient(portalAuthority, taskMiningEndpoints);
            CompanyId = Guid.Parse(auth.Organization.Id);
            TenantId = Guid.Parse(auth.Tenant.Id);
            StudyId = store.UploadContext.StudyId;
            AifProject = store.AifProject;
            TaskMiningProject = store.TaskMiningProject;
            Dataset = store.Dataset;
            PublicKey = store.UploadContext.PublicKeyBundle;
            DirectoryPath = store.Directory;

            FilesSource = store.UploadSource;

            IReadOnlyList<string> files = FilesSource.FetchedFiles;
            string firstFile = files?.FirstOrDefault();
            // Example: a first file "data/ready/a.zip" gives folder "data/ready", whose last
            // segment is "ready", so queue mode is enabled.
            string firstFileFolder = firstFile != null && File.Exists(firstFile)
                ? Path.GetDirectoryName(firstFile)
                : dataDirectory.Path;

            _isInQueueReadyFolder = IsUploadDataFromQueueReadyFolder(firstFileFolder);
            if (_isInQueueReadyFolder)
            {
                _actionsSource = new LegacyDatabaseSegment().EnumerateFiles(dataDirectory.Path);
            }                 

            // A null or empty ExistingFiles list gives an empty set; the suffix match is
            // case-sensitive.
            List<string> existing = store.UploadContext?.ExistingFiles?.Count > 0
                ? store.UploadContext.ExistingFiles.FindAll(x => x.EndsWith(".zip.tmenc")) 
                : new List<string>();

            Uploaded = new SortedSet<string>(existing);
        }

        /// <summary>
        /// Set when the context is created; Duration measures elapsed time from it, and assigning
        /// it restarts the clock.
        /// </summary>
        public DateTime UploadStarted { get; set; } = DateTime.Now;

        public Guid StudyId { get; }

        public Guid CompanyId { get; }

        public Guid TenantId { get; }

        public AifClient AifClient { get; }

        public TaskMiningClient TaskMiningClient { get; }

        public Aes Aes { get; private set; }

        public Portal.Client.AiFabric.Models.Project AifProject { get; }

        public Portal.Client.TaskMining.Models.Project TaskMiningProject { get; }

        public Dataset Dataset { get; }

        public IDirectorySource FilesSource { get; }

        public string DirectoryPath { get; }

        public string Email { get; set; }

        public string StudyName { get; }

        public int FailedFiles => _failedFiles;

        /// <summary>
        /// Equals the current size of Uploaded, including the names seeded at construction.
        /// </summary>
        public int ExistingCount => Uploaded.Count;

        public int UploadedCount => _uploadedCount;

        public int FilesInStudy => _filesInStudy;

        public OrganizationPublicKey PublicKey { get; }

        public ISet<string> Uploaded { get; }

        public TimeSpan Duration => DateTime.Now - UploadStarted;

        /// <summary>
        /// Replaces Aes on every call. The key comes from base64 key.Key and the IV from the
        /// dataset metadata's base64 Iv, so invalid base64 throws FormatException.
        /// </summary>
        public void UseKey(global::TaskMining.Portal.Client.TaskMining.Models.Dataset.DatasetEncryptionSettings datasetMetadataEncryption, StudyPublicKeyResponse key)
        {
            Aes = Aes.Create();
            Aes.Key = Convert.FromBase64String(key.Key);
            Aes.IV = Convert.FromBase64String(datasetMetadataEncryption.Iv);
        }

        public void SetFilesInStudy(int totalFilesInStudy)
        {
            _filesInStudy = totalFilesInStudy;
        }

        public int IncrementFailedFiles() => Interlocked.Increment(ref _failedFiles);

        /// <summary>
        /// Atomically sets the failure count back to zero.
        /// </summary>
        public void ResetFailedFilesCounter() => Interlocked.Exchange(ref _failedFiles, 0);

        public int IncrementUploadedCount() => Interlocked.Increment(ref _uploadedCount);

        /// <summary>
        /// Example: "Shot.ZIP" has extension ".zip", so it becomes "shot.zip.tmenc", while
        /// "notes.txt" stays "notes.txt". Queue files ignore this name and take theirs from their
        /// ActionFile. Returns false when no name results.
        /// </summary>
        public bool IsFileUploaded(string filepath)
        {
            string fileExtension = Path.GetExtension(filepath).ToLower();

            string endFilename = ((fileExtension == ".zip") || (fileExtension == ".jpg"))
                ? $"{Path.GetFileName(filepath).ToLower()}.tmenc"
                : Path.GetFileName(filepath).ToLower();

            string fileName = GetFileName(filepath, endFilename);

            if (fileName == null)
            {
                return false;
            }

            return Uploaded.Contains(fileName);
        }

        private string GetFileName(string filePath, string endFilename)
        {
            if (!IsQueueDataFile(filePath))
            {
                return AiFabricFilePathHelper.GetAiFabricFilePath(endFilename);
            }

            // In queue mode the name comes from the file's ActionFile; a path missing from the map
            // is passed on as null.
            return AiFabricFilePathHelper.GetAiFabricFilePathForQueueReadyFile(GetActionForQueueFile(filePath), false);
        }

        /// <summary>
        /// Exact key lookup in the path map, which uses the dictionary's default case-sensitive
        /// string comparison.
        /// </summary>
        public ActionFile GetActionForQueueFile(string filePath)
        {
            if (_actionsSource.ContainsKey(filePath))
            {
                return _actionsSource[filePath];
            }

            return null;
        }

        public bool IsQueueDataFile(string path)
        {
            string fileNameWithOutExt = Path.GetFileNameWithoutExtension(path);
            // Both conditions must hold: the base name is exactly nine characters long and the
            // context is in ready-folder mode.
            return fileNameWithOutExt.Length == 9 && _isInQueueReadyFolder;
        }

        private bool IsUploadDataFromQueueReadyFolder(string folderPath)
        {
            // Compares only the last folder segment, ignoring case.
            return new DirectoryInfo(folderPath).Name.ToLower() == "ready";
        }
    }
}
