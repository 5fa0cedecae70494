/*
 * Prepares an upload before it starts. It loads Task Mining and AI Center projects and AI Center
 * datasets through API clients built from the store's current organization and tenant. It lets the
 * user pick a local folder, then scans that folder in the background while reporting progress,
 * slow storage and cloud-placeholder files to a listener. Selection setters update a pristine map,
 * which CheckCanStartUpload hands to ValidationState along with its errors. StartUploadAsync stops
 * the scan, rechecks dataset names against a fresh list, creates the dataset if needed, gets an
 * upload context, a key and the files already uploaded, and writes it all into the shared
 * AppStore. The study name and directory saved there let a later initialization rescan the last
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.WindowsAPICodePack.Dialogs;
using UiPath.Portal.Client.AiFabric;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.TaskMining;
using UiPath.Portal.Client.TaskMining.Models;
using UiPath.TaskMining.Uploader.App.Components;
using UiPath.TaskMining.Uploader.App.Config;
using UiPath.TaskMining.Uploader.App.Core.Exceptions;
using UiPath.TaskMining.Uploader.App.Core.Helpers;
using UiPath.TaskMining.Uploader.App.Core.Model;
using UiPath.TaskMining.Uploader.App.Core.Services;
using UiPath.TaskMining.Uploader.Core.Helpers;
using TaskMining.Portal.Client.TaskMining.Models.Dataset;
using Project = UiPath.Portal.Client.AiFabric.Models.Project;
using TaskMiningModels = UiPath.Portal.Client.TaskMining.Models;

namespace UiPath.TaskMining.Uploader.App.Models
{
    internal class StartUploadModel
    {
        /// <summary>
        /// Shared by CheckCanStartUpload, which checks the cached Datasets, and StartUploadAsync,
        /// which checks a freshly fetched list, so both report a name clash the same way.
        /// </summary>
        private const string NewDatasetNotUniqueNameErrorMessage =
            "Dataset with this name already exists. You can select it from the drop-down or type a different name to create a new dataset.";

        /// <summary>
        /// Returned by StartUploadAsync when the freshly fetched dataset list no longer holds the
        /// selected dataset's name.
        /// </summary>
        private const string SelectedDatasetWasDeletedErrorMessage =
            "The selected dataset was removed, please select another one or create new.";

        /// <summary>
        /// Sent as the description of every dataset that CreateDatasetAsync creates.
        /// </summary>
        private const string DatasetDescription = "Dataset created by the Task Mining Uploader tool";
        /// <summary>
        /// Service names are passed to HandleApiRequestException so that a 403 hint names the
        /// service that refused the request.
        /// </summary>
        private const string TaskMiningServiceName = "Task Mining";
        private const string AiCenterServiceName = "AI Center";

        /// <summary>
        /// Value of the attribute for a cloud hydrated file. Attribute is named FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS
        /// https://docs.microsoft.com/en-us/windows/win32/fileio/file-attribute-constants
        /// </summary>
        private const int FileAttributeRecallOnDataAccess = 0x00400000;

        /// <summary>
        /// Supplies two thresholds: MinAllowedActionsToUpload for the validation error in
        /// CheckCanStartUpload, and EnoughActionsToUpload, below which CheckFitLimits asks the user
        /// to confirm.
        /// </summary>
        private readonly LimitsConfig _limits;

        /// <summary>
        /// Store must be assigned before InitApiClients runs, because that method reads
        /// Store.Authority rather than its parameter. Tenant is read with a null check here, but
        /// InitApiClients dereferences Authority.Organization and Authority.Tenant directly, so the
        /// store must already hold an authority.
        /// </summary>
        public StartUploadModel(
            AppStore store,
            EnvironmentConfig environment,
            LimitsConfig limits,
            IFileSystemService fileSystemService,
            IDirectoryScanningEventsListener directoryScanningEventsListener,
            ILogger<StartUploadModel> logger)
        {
            _limits = limits;
            Tenant = store.Authority?.Tenant;
            Store = store;
            Environment = environment;
            FileSystemService = fileSystemService;
            DirectoryScanningEventsListener = directoryScanningEventsListener;
            Logger = logger;
            InitApiClients(store, environment);
        }

        /// <summary>
        /// A snapshot of the store's tenant, taken at construction and again by RefreshAsync.
        /// </summary>
        public TenantInfo Tenant { get; set; }
        private AppStore Store { get; }
        public EnvironmentConfig Environment { get; }
        private IFileSystemService FileSystemService { get; }
        public IDirectoryScanningEventsListener DirectoryScanningEventsListener { get; }

        private ILogger Logger { get; }

        private IAifClient AifClient { get; set; }

        private ITaskMiningClient TaskMiningClient { get; set; }

        public List<Project> Projects { get; private set; }
        public IReadOnlyCollection<Dataset> Datasets { get; private set; }
        public IReadOnlyCollection<TaskMiningModels.Project> TaskMiningProjects { get; private set; }

        /// <summary>
        /// The equality check matters because a repeated or no-op set, such as RefreshAsync
        /// assigning null to an already null selection, leaves the pristine flag untouched; only a
        /// real change marks the field as edited.
        /// </summary>
        public Project ActiveAifProject
        {
            get => _activeAifProject;
            private set
            {
                if (_activeAifProject == value)
                {
                    return;
                }

                _isPristineMap[nameof(ActiveAifProject)] = false;
                _activeAifProject = value;
            }
        }

        public TaskMiningModels.Project ActiveTmProject
        {
            get => _activeTmProject;
            private set
            {
                if (_activeTmProject == value)
                {
                    return;
                }

                _isPristineMap[nameof(ActiveTmProject)] = false;
                _activeTmProject = value;
            }
        }

        public Dataset ActiveDataset
        {
            get => _activeDataset;
            private set
            {
                if (_activeDataset == value)
                {
                    return;
                }

                _isPristineMap[nameof(ActiveDataset)] = false;
                _activeDataset = value;
            }
        }

        /// <summary>
        /// Unlike the other tracked selections, this setter is public so the view can write the
        /// typed name; the same equality guard keeps repeated writes from clearing pristine.
        /// </summary>
        public string NewDatasetName
        {
            get => _newDatasetName;
            set
            {
                if (_newDatasetName == value)
                {
                    return;
                }

                _isPristineMap[nameof(NewDatasetName)] = false;
                _newDatasetName = value;
            }
        }

        /// <summary>
        /// Exists only while LoadDirectoryInternalAsync runs; it is created at the start of a load
        /// and nulled and disposed in its finally block.
        /// </summary>
        CancellationTokenSource _directoryScanningCancellation;
        bool _isDirectoryScanning;
        bool _isSlowStorage;
        bool _isCloudStorage;
        Project _activeAifProject;
        TaskMiningModels.Project _activeTmProject;
        Dataset _activeDataset;
        string _newDatasetName;

        /// <summary>
        /// Notifies the listener on every assignment, even when the value does not change, so the
        /// resets to false at the start of each scan always raise an event.
        /// </summary>
        public bool IsSlowStorage
        {
            get => _isSlowStorage;
            private set
            {
                _isSlowStorage = value;
                DirectoryScanningEventsListener.OnDirectoryScanningSourceAttributesChanged();
            }
        }

        public bool IsCloudStorage
        {
            get => _isCloudStorage;
            private set
            {
                _isCloudStorage = value;
                DirectoryScanningEventsListener.OnDirectoryScanningSourceAttributesChanged();
            }
        }

        /// <summary>
        /// The listener receives the new value, so observers can tell the start of a scan from its
        /// end.
        /// </summary>
        public bool IsDirectoryScanning
        {
            get => _isDirectoryScanning;
            private set
            {
                _isDirectoryScanning = value;
                DirectoryScanningEventsListener.OnDirectoryScanningStateChanged(IsDirectoryScanning);
            }
        }

        IDirectorySource _directorySource;

        /// <summary>
        /// Every assignment marks DirectorySource as edited, including the null written when a load
        /// fails, so validation no longer treats the folder as untouched.
        /// </summary>
        public IDirectorySource DirectorySource
        {
            get => _directorySource;
            private set
            {
                _directorySource = value;
                _isPristineMap[nameof(DirectorySource)] = false;
            }
        }

        #region Initialization

        /// <summary>
        /// Only fetches data; the API clients already exist because the constructor built them.
        /// </summary>
        public async Task InitializeAsync()
        {
            await FetchDataAsync();
        }

        /// <summary>
        /// Order matters: the clients are rebuilt first so that every request made by
        /// FetchDataAsync goes to the newly selected tenant. Lists and selections are cleared so
        /// that no project or dataset from the previous tenant survives.
        /// </summary>
        public async Task RefreshAsync()
        {
            Tenant = Store.Authority?.Tenant;
            InitApiClients(Store, Environment); /* start using new tenant data for all requests */
            Projects = null;
            TaskMiningProjects = null;
            ActiveAifProject = null;
            ActiveTmProject = null;
            Datasets = null;
            ActiveDataset = null;
            await FetchDataAsync();
        }

        /// <summary>
        /// Both clients share one PortalAuthority, built from the store's HTTP handler and the
        /// organization and tenant logical names, so calling this again switches all later requests
        /// to the store's current authority.
        /// </summary>
        private void InitApiClients(AppStore store, EnvironmentConfig environment)
        {
            var authority = Store.Authority;

            var authorityProvider = new PortalAuthority(
                store.HttpHandler,
                authority.Organization.LogicalName,
                authority.Tenant.LogicalName);

            var taskMiningEndpoints = new TaskMiningEndpoints(environment.TaskMiningService);
            var aifEndpoints = new AifEndpoints(environment.AiCenterService);

            TaskMiningClient = new TaskMiningClient(authorityProvider, taskMiningEndpoints);
            AifClient = new AifClient(authorityProvider, aifEndpoints);
        }

        /// <summary>
        /// Projects are loaded first. The previous folder is rescanned only when the store has both
        /// a study name and a directory, and the directory still exists. Any failure is logged and
        /// rethrown to the caller.
        /// </summary>
        private async Task FetchDataAsync()
        {
            try
            {
                Logger.LogInformation("Initializing start upload model ...");

                await ReloadAllProjectsAsync().ConfigureAwait(false);

                var shouldReloadDataset = !String.IsNullOrEmpty(Store.StudyName) &&
                                          !String.IsNullOrEmpty(Store.Directory);

                if (shouldReloadDataset)
                {
                    shouldReloadDataset = await FileSystemService.DirectoryExists(Store.Directory)
                                                                 .ConfigureAwait(false);
                }

                if (shouldReloadDataset)
                {
                    await LoadDirectoryInternalAsync(Store.Directory).ConfigureAwait(false);
                }

                Logger.LogInformation("Initializing start upload model complete");
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to initialize start upload model");
                throw;
            }
        }

        #endregion

        #region Projects

        /// <summary>
        /// Queries projects for both TM and DU (AiFabric)
        /// </summary>
        public Task ReloadAllProjectsAsync()
        {
            // Both requests are started before either is awaited, so they run at the same time.
            // WhenAll faults if either fails, and each list is still assigned by the request that
            // succeeded.
            var aifTask = ReloadAifProjectsAsync();
            var tmTask = ReloadTmProjectsAsync();

            return Task.WhenAll(aifTask, tmTask);
        }

        public Task SetActiveAifProjectAsync(Project project)
        {
            // Choosing an AI Center project is the only selection that triggers a reload, because
            // datasets are listed per AI Center project.
            ActiveAifProject = project;

            Logger.LogInformation($"Setting active AI Center project to {project?.Name} ({project?.Id})");

            return ReloadDatasetsAsync();
        }

        public Task SetActiveTmProjectAsync(TaskMiningModels.Project project)
        {
            ActiveTmProject = project;

            Logger.LogInformation($"Setting active Task Mining project to {project?.Name} ({project?.Id})");

            return Task.CompletedTask;
        }

        public Task SetActiveDatasetAsync(Dataset dataset)
        {
            ActiveDataset = dataset;

            Logger.LogInformation($"Setting active AI Center dataset to {dataset?.Name} ({dataset?.Id})");

            return Task.CompletedTask;
        }

        /// <summary>
        /// Keeps only active projects: one is dropped if it has a deactivation time or a
        /// deactivating user.
        /// </summary>
        public async Task ReloadTmProjectsAsync()
        {
            Logger.LogInformation($"Fetching list of Task Mining projects ...");
            try
            {
                var response = await TaskMiningClient.Projects.ListAsync().ConfigureAwait(false);
                TaskMiningProjects = response.Items.Where(x => !x.DeactivatedAt.HasValue && x.DeactivatedBy == null)
                                             .ToList();
            }
            catch (Exception e)
            {
                // HandleApiRequestException rethrows by default, so this catch ends by throwing
                // AppException and the count below is not logged.
                HandleApiRequestException(e, FetchingTmProjectsFailed, TaskMiningServiceName);
            }
            Logger.LogInformation($"{TaskMiningProjects?.Count} Task Mining project(s) fetched");
        }

        public async Task ReloadAifProjectsAsync()
        {
            Logger.LogInformation($"Fetching list of AI Center projects ...");
            try
            {
                var response = await AifClient.Projects.ListAsync().ConfigureAwait(false);
                // The list is stored as returned, with no filtering, unlike the Task Mining list.
                Projects = response.Items;
            }
            catch (Exception e)
            {
                HandleApiRequestException(e, FetchingAiCenterProjectsFailed, AiCenterServiceName);
            }

            Logger.LogInformation($"{Projects.Count} AI Center project(s) fetched");
        }

        #endregion

        #region Datasets

        /// <summary>
        /// Without a selected AI Center project there is nothing to list, so Datasets keeps its
        /// previous value, which is null after RefreshAsync.
        /// </summary>
        public async Task ReloadDatasetsAsync()
        {
            if (ActiveAifProject == null)
            {
                Logger.LogInformation("Refresh datasets cancelled - AI Center project not selected");

                return;
            }

            Datasets = await FetchAiCenterDatasetsAsync();
            Logger.LogInformation($"{Datasets.Count} AI Center dataset(s) fetched");
        }

        /// <summary>
        /// Mirrors the guard in ReloadDatasetsAsync, so a reload command can be disabled whenever
        /// it would do nothing.
        /// </summary>
        public bool CanReloadDatasets()
        {
            if (ActiveAifProject == null)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region Action and folders management

        /// <summary>
        /// The folder dialog is shown synchronously. If it is cancelled, a completed task is
        /// returned and the current DirectorySource is left as it was.
        /// </summary>
        public Task LoadDirectoryAsync()
        {
            Logger.LogInformation("Triggering open folder dialog");

            using var folderDialog = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                AddToMostRecentlyUsedList = false,
                AllowNonFileSystemItems = false,
                EnsureFileExists = true,
                EnsurePathExists = true,
                EnsureReadOnly = false,
                EnsureValidNames = true,
                Multiselect = false,
                ShowPlacesList = true
            };

            if (folderDialog.ShowDialog() != CommonFileDialogResult.Ok)
            {
                Logger.LogInformation("Select folder operation cancelled");

                return Task.CompletedTask;
            }

            Logger.LogInformation("Folder " + folderDialog.FileName + " selected, indexing contents...");
            return LoadDirectoryInternalAsync(folderDialog.FileName);
        }

        /// <summary>
        /// Sequence of a load. Create the cancellation source before raising the scanning flag, so
        /// a cancel request always finds it. Resolve and announce the source, then reset it. Clear
        /// both storage flags and arm their detectors. Run the scan on the thread pool. On failure
        /// the source is cleared and the listener is told. The finally block clears the scanning
        /// flag and nulls the field before disposing it, so CancelDirectoryScanningAsync no longer
        /// reaches this token source.
        /// </summary>
        private async Task LoadDirectoryInternalAsync(string path)
        {
            try
            {
                _directoryScanningCancellation = new CancellationTokenSource();
                IsDirectoryScanning = true;

                DirectorySource = await FileSystemService.ResolveDirectory(path).ConfigureAwait(false);

                DirectoryScanningEventsListener.OnDirectoryScanningSourceAssigned();

                await DirectorySource.ResetAsync().ConfigureAwait(false);

                IsSlowStorage = false;
                ActivateSlowStorageDetection();
                IsCloudStorage = false;
                ActivateCloudStorageDetection();

                // The token passed here only stops the task from starting if cancellation is
                // already requested; the running loop reads the same token from the field and
                // checks it itself.
                await Task.Run(PerformDirectoryScanningAsync, _directoryScanningCancellation.Token)
                          .ConfigureAwait(false);

                Logger.LogInformation("Folder " + path + " indexing complete");
                DirectoryScanningEventsListener.OnDirectoryScanningStatsUpdated();
            }
            catch (Exception e)
            {
                DirectorySource = null;
                Logger.LogError(e, $"Failed to load directory '${path}'");
                DirectoryScanningEventsListener.OnDirectoryScanningError(e);
            }
            finally
            {
                IsDirectoryScanning = false;
                var disposable = _directoryScanningCancellation;
                _directoryScanningCancellation = null;
                disposable?.Dispose();
            }
        }

        /// <summary>
        /// Arms a one-shot check five seconds after the scan starts. If scanning is still running
        /// then, the source is flagged as slow. The timer disposes itself after firing once,
        /// because its period is infinite.
        /// </summary>
        private void ActivateSlowStorageDetection()
        {
            Timer timer = null;

            void SlowStorageDetection(object _)
            {
                if (IsDirectoryScanning)
                {
                    IsSlowStorage = true;
                }

                timer?.Dispose();
            }

            timer = new Timer(SlowStorageDetection, null, TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Runs fire-and-forget as async void, so it catches and logs its own errors instead of
        /// letting them reach the caller. After two seconds it samples up to the first 1000 fetched
        /// files that still exist and flags cloud storage if any has the recall-on-data-access or
        /// the offline attribute bit set.
        /// </summary>
        private async void ActivateCloudStorageDetection()
        {
            await Task.Delay(TimeSpan.FromSeconds(2));

            try
            {
                // the scan goes on adding files: taken by index, not enumerated
                var files = _directorySource.FetchedFiles;
                var attributes = Enumerable.Range(0, Math.Min(files.Count, 1000)).Select(i => files[i]).ToArray()
                                           .Where(File.Exists).Select(File.GetAttributes);
                var placeholderAttributes = new[] { FileAttributeRecallOnDataAccess, (int)FileAttributes.Offline };
                foreach (var attr in attributes)
                {
                    // A file counts as a placeholder when at least one of the two bits is set. For
                    // example, attributes that include 0x00400000 give a non-zero result for that
                    // mask, All returns false, and the negation marks the storage as cloud.
                    if (!placeholderAttributes.All(x => ((int)attr & x) == 0))
                    {
                        IsCloudStorage = true;
                        return;
                    }
                }

                IsCloudStorage = false;
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, "Failed to detect cloud storage");
            }
        }

        /// <summary>
        /// Reads the token from the field, so it must start while LoadDirectoryInternalAsync still
        /// holds the cancellation source. Files are pulled one at a time until the source returns
        /// null or cancellation is requested.
        /// </summary>
        private async Task PerformDirectoryScanningAsync()
        {
            var cancellation = _directoryScanningCancellation.Token;
            var lastStatsUpdate = DateTime.UtcNow;
            while (true)
            {
                var file = await DirectorySource.FetchNextFileAsync(cancellation).ConfigureAwait(false);
                if (file == null || cancellation.IsCancellationRequested)
                {
                    break;
                }

                // Throttles stats events to at most one every 500 ms. For example, if a file
                // arrives every 10 ms, the listener hears about roughly one in fifty files instead
                // of every one.
                if (DateTime.UtcNow - lastStatsUpdate > TimeSpan.FromMilliseconds(500))
                {
                    DirectoryScanningEventsListener.OnDirectoryScanningStatsUpdated();
                    lastStatsUpdate = DateTime.UtcNow;
                }
            }
        }

        #endregion

        #region Start upload

        /// <summary>
        /// Collects every problem found instead of stopping at the first one. The folder errors are
        /// recorded under the NewDatasetName key.
        /// </summary>
        public ValidationState CheckCanStartUpload()
        {
            var validationState = new ValidationState(CheckIfPropertyPristine);
            var dataset = ActiveDataset;
            var newDatasetName = NewDatasetName;
            var tmProject = ActiveTmProject;
            var aifProject = ActiveAifProject;

            if (tmProject == null)
            {
                validationState.Error(nameof(ActiveTmProject), "Please select Task Mining project");
            }

            if (aifProject == null)
            {
                validationState.Error(nameof(ActiveAifProject), "Please select AiCenter project");
            }

            // A typed name counts as a clash when any cached dataset has it. If Datasets has not
            // been loaded, the null falls back to false and the name is also reported as not
            // unique.
            if (dataset == null && NewDatasetName != null)
            {
                if (!(Datasets?.All(x => x.Name != newDatasetName) ?? false))
                {
                    validationState.Error(nameof(NewDatasetName), NewDatasetNotUniqueNameErrorMessage);
                }
            }

            // Applies only when no existing dataset is selected. A null or blank name fails this
            // check as well.
            if (dataset == null && !IsValidStudyName(NewDatasetName))
            {
                var errorMessage = "Please select valid dataset name" +
                                   " - should be at least five characters long," +
                                   " should start with a letter, can contain letters, digits, space, dash and underscore";
                validationState.Error(nameof(NewDatasetName), errorMessage);
            }

            // With MinAllowedActionsToUpload at 100, for example: no folder or 0 files gives the
            // non-empty error; 40 files gives the at-least-100 error; 100 or more files gives no
            // folder error.
            var isDirectoryUnselected = DirectorySource == null || DirectorySource.FetchedFiles.Count == 0;
            var notEnoughFiles = DirectorySource == null || DirectorySource.FetchedFiles.Count <
                                 _limits.MinAllowedActionsToUpload;

            if (isDirectoryUnselected)
            {
                validationState.Error(nameof(NewDatasetName), "Please select a non empty folder");
            }
            else if (notEnoughFiles)
            {
                validationState.Error(nameof(NewDatasetName),
                                      $"Please select a folder with at least {_limits.MinAllowedActionsToUpload} actions.");
            }

            return validationState;
        }

        /// <summary>
        /// Unknown property names count as not pristine. Each tracked name starts as true and turns
        /// false on its first real change.
        /// </summary>
        private bool CheckIfPropertyPristine(string arg) => _isPristineMap.ContainsKey(arg) && _isPristineMap[arg];

        private readonly Dictionary<string, bool> _isPristineMap = new Dictionary<string, bool>
        {
            {nameof(ActiveTmProject), true},
            {nameof(ActiveAifProject), true},
            {nameof(ActiveDataset), true},
            {nameof(NewDatasetName), true},
            {nameof(DirectorySource), true},
        };

        /// <summary>
        /// Sequence: pick the target dataset, fetch the latest dataset list, and stop the scan.
        /// Then recheck name uniqueness or existence, enforce the size limits and create the
        /// dataset if needed. Next, request an upload context, list the files already uploaded,
        /// write the selections into Store, and prepare the queue context with its encryption key.
        /// Expected refusals return CommandResult.Error; exceptions thrown in the try block are
        /// logged and become an error result that carries the exception.
        /// </summary>
        public async Task<CommandResult> StartUploadAsync()
        {
            Logger.LogInformation("Preparing data for the upload...");
            // Because && binds tighter than ||, the active dataset is reused when no new name was
            // typed, or when the typed name equals its name. For example, active "Sales" with
            // typed "Sales" reuses it, while typed "Sales2" gives null, so a new dataset is
            // created.
            var dataset = NewDatasetName == null && ActiveDataset != null ||
                          NewDatasetName == ActiveDataset?.Name
                ? ActiveDataset
                : null;
            var newDatasetName = NewDatasetName;
            var project = ActiveAifProject;
            var latestDataSetItems = await FetchAiCenterDatasetsAsync();
            // The scan loop only sees the cancellation at its next file fetch, so there is a short
            // pause before DirectorySource is read for the limits check and the store.
            await CancelDirectoryScanningAsync().ConfigureAwait(false);
            await Task.Delay(500).ConfigureAwait(false);

            var datasetName = (dataset?.Name ?? newDatasetName).Trim();

            try
            {
                if (dataset == null && newDatasetName != null)
                {
                    Logger.LogInformation("Checking if new dataset name " + newDatasetName + " is unique...");
                    // Checked against the fresh list rather than the cached one, so a dataset
                    // created elsewhere since the last reload is still caught. An unavailable list
                    // counts as a clash.
                    if (!(latestDataSetItems?.All(x => x.Name != newDatasetName) ?? false))
                    {
                        Logger.LogInformation("Dataset name " + newDatasetName + " is not unique");
                        return CommandResult.Error(NewDatasetNotUniqueNameErrorMessage);
                    }
                }

                if (dataset != null)
                {
                    Logger.LogInformation(
                        $"Checking if selected dataset {dataset.Name} ({dataset.Id}) was not deleted...");
                    // Existence is checked by name. If the latest list is unavailable, the null
                    // falls back to false and the dataset is assumed to still exist.
                    if (latestDataSetItems?.All(x => x.Name != datasetName) ?? false)
                    {
                        return CommandResult.Error(SelectedDatasetWasDeletedErrorMessage);
                    }
                }

                // May show a modal dialog. The upload goes ahead when the file count reaches
                // EnoughActionsToUpload, or when the user confirms.
                if (!CheckFitLimits())
                {
                    Logger.LogError("Denied to start upload: study='$" + datasetName + "', path='" +
                                    DirectorySource.Path + "', limits not reached");
                    return CommandResult.Error(
                        $"The number of user actions in the data selected for upload is not sufficient. " +
                        $"Make sure to have at least {_limits.EnoughActionsToUpload} actions " +
                        $"for best analysis results.");
                }

                if (dataset == null)
                {
                    // An API failure throws AppException, which the catch below turns into an
                    // error result. Any other failure returns null and is handled here by
                    // refreshing the dataset list before asking the user to retry.
                    dataset = await CreateDatasetAsync(datasetName).ConfigureAwait(false);
                    if (dataset == null)
                    {
                        await ReloadDatasetsAsync().ConfigureAwait(false);
                        return CommandResult.Error("Failed to create new dataset on AiCenter, please try again");
                    }
                }

                var uploadContext = await RequestUpload(dataset, ActiveAifProject).ConfigureAwait(false);
                var startUploadInfo = await LoadDatasetContents(dataset, uploadContext).ConfigureAwait(false);

                Logger.LogInformation("Preparing upload context...");
                // These store values are what FetchDataAsync reads on a later initialization to
                // rescan the same folder, and what the upload stage consumes.
                Store.TaskMiningProject = ActiveTmProject;
                Store.AifProject = project;
                Store.Dataset = dataset;
                Store.StudyName = dataset.Name;
                Store.Directory = DirectorySource.Path;
                Store.UploadContext = startUploadInfo;
                Store.UploadSource = DirectorySource;

                var queueContext = new UploadQueueContext(Store, Environment, DirectorySource);
                await DatasetMetadataHelper.EnsureHasVersionAsync(queueContext, Logger);
                var datasetMetadata = await DatasetMetadataHelper.EnsureHasMetadataAsync(queueContext, Logger);

                // The study id comes from the Task Mining upload context, and the encryption
                // settings come from the dataset metadata ensured just above. The queue context
                // receives both the settings and the returned key.
                var publicKeyResponse = await RequestUnwrappedKey(uploadContext.StudyId, datasetMetadata.Encryption);
                
                queueContext.UseKey(datasetMetadata.Encryption, publicKeyResponse);
                Store.UploadQueueContext = queueContext;

                Logger.LogInformation("Initiating upload...");
                return CommandResult.Success();
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to start upload: study='" + datasetName + "', path='" +
                                   DirectorySource.Path + "'");
                // API failures also log the status code, the request URI and the raw response
                // body.
                if (e is ApiRequestException requestException)
                {
                    Logger.LogError(requestException,
                                    $"Signed URL failed. Status code: {requestException.Response.StatusCode}. Sent: {requestException.Response.RequestMessage?.RequestUri} Received: {requestException.Response.ContentString}");
                }

                return CommandResult.Error("Failed to start upload, please try again. Error details: " + e.Message, e);
            }
        }

        /// <summary>
        /// Requires ActiveAifProject to be set. Failures go through HandleApiRequestException,
        /// which rethrows by default, so callers get an AppException rather than a null list.
        /// </summary>
        private async Task<List<Dataset>> FetchAiCenterDatasetsAsync()
        {
            Logger.LogInformation("Fetching list of AI Center datasets ...");
            try
            {
                var datasets = await AifClient.Datasets.ListAsync(ActiveAifProject.Id)
                                              .ConfigureAwait(false);
                Logger.LogInformation($"{datasets.Items?.Count} AI Center dataset(s) fetched");
                return datasets.Items;
            }
            catch (Exception e)
            {
                HandleApiRequestException(e, FetchingAiCenterDatasetsFailed, AiCenterServiceName);
                return null;
            }
        }

        private const string FetchingAiCenterProjectsFailed = "Fetching list of AI Center projects failed. ";
        private const string FetchingAiCenterDatasetsFailed = "Fetching list of AI Center datasets failed. ";
        private const string FetchingTmProjectsFailed = "Fetching list of Task Mining projects failed. ";
        private const string RequestingUploadContextsFailed = "Fetching request context from Task Mining failed. ";
        private const string RequestingPublicKeyFailed = "Fetching public key from Task Mining failed. ";
        private const string FetchingDatasetContentsFailed = "Fetching dataset contents from Task Mining failed. ";
        private const string CreateDatasetRequestFailed = "Create dataset request in Task Mining failed. ";

        /// <summary>
        /// Only signals the token; the scan task itself winds down, and LoadDirectoryInternalAsync
        /// clears the flag. The null-conditional covers the window after the finally block has
        /// released the token source.
        /// </summary>
        public Task CancelDirectoryScanningAsync()
        {
            if (IsDirectoryScanning)
            {
                _directoryScanningCancellation?.Cancel();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The file count from the scan stands in for the number of actions. Below
        /// EnoughActionsToUpload, the result depends on the user answering Yes in the
        /// dataset-too-small dialog.
        /// </summary>
        private bool CheckFitLimits()
        {
            if (DirectorySource.FetchedFiles.Count >= _limits.EnoughActionsToUpload)
            {
                return true;
            }

            var dialog = new DatasetTooSmallDialog(_limits);
            return dialog.Show() == TaskDialogResult.Yes;
        }

        /// <summary>
        /// The two failure kinds are handled differently: API errors are logged with status and
        /// body and rethrown as AppException carrying only the friendly message, while other errors
        /// are logged and return null so the caller can offer a retry.
        /// </summary>
        private async Task<Dataset> CreateDatasetAsync(string name)
        {
            Logger.LogInformation("Creating AI Center dataset with name " + name + "...");
            try
            {
                var response = await AifClient.Datasets.CreateAsync(name, description: DatasetDescription,
                                                                    projectId: ActiveAifProject.Id)
                                              .ConfigureAwait(false);
                Logger.LogInformation($"Dataset {name} ({response.Data.Id}) has been created");
                return response.Data;
            }
            catch (ApiRequestException e)
            {
                var errorMessage = CreateDatasetRequestFailed + ";\n" +
                                   $"HTTP Code: {e.Response.StatusCode};\n" +
                                   "Response: " + e.Response?.ContentString;
                Logger.LogError(e, errorMessage);
                throw new AppException(CreateDatasetRequestFailed, e);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Error when creating AI Center dataset");
                return null;
            }
        }

        /// <summary>
        /// A dataset with no matching study is still sent, with a null StudyId, along with the
        /// selected Task Mining project, the AI Center dataset mapping and the uploader version.
        /// The response supplies the study id used from here on.
        /// </summary>
        private async Task<UploadStartResponse> RequestUpload(Dataset dataset, Project aifProject)
        {
            Logger.LogInformation($"Fetching upload context from Task Mining...");
            try
            {
                var study = await TaskMiningClient.Studies.GetForAifDatasetAsync(dataset.Id.ToString());
                Logger.LogInformation(study != null
                                          ? $"Study {study.Name} ({study.Id}) has been matched for AI Center dataset {dataset.Name} ({dataset.Id})"
                                          : $"No study has been matched for AI Center dataset {dataset.Name} ({dataset.Id})");

                var body = new UploadStartPayload
                {
                    StudyId = study?.Id,
                    ProjectId = ActiveTmProject.Id,
                    AifDataset = new AifDatasetMapping
                    {
                        Id = dataset.Id.ToString(),
                        Name = dataset.Name,
                        ProjectId = aifProject.Id,
                        ProjectName = aifProject.Name
                    },
                    UploaderVersion = AppVersionHelper.GetAppVersion()
                };

                Logger.LogInformation($"Requesting upload context...");
                var result = await TaskMiningClient.Studies.RequestUploadStartAsync(body)
                                                   .ConfigureAwait(false);
                Logger.LogInformation(
                    $"Upload context retrieved, study {result.StudyId} will be used...");
                return result;
            }
            catch (Exception e)
            {
                HandleApiRequestException(e, RequestingUploadContextsFailed, TaskMiningServiceName);
                return null;
            }
        }
        
        /// <summary>
        /// Passes the dataset's encrypted key, salt length and key version to Task Mining for the
        /// given study and returns its response as is.
        /// </summary>
        private async Task<StudyPublicKeyResponse> RequestUnwrappedKey(Guid studyId, DatasetEncryptionSettings encryptionSettings)
        {
            Logger.LogInformation($"Fetching public key for data encryption...");
            try
            {
                var body = new StudyPublicKeyRequest()
                {
                    EncryptedKey = encryptionSettings.KeyEncrypted,
                    SaltLength = encryptionSettings.KeySaltLength,
                    Version = encryptionSettings.KeyVersion,
                };
                var result = await TaskMiningClient.Studies.GetPublicKeyAsync(studyId, body).ConfigureAwait(false);
                Logger.LogInformation(
                    $"Public key with version {result.Version} has been retrieved for study ({result.StudyId})");
                return result;
            }
            catch (Exception e)
            {
                HandleApiRequestException(e, RequestingPublicKeyFailed, TaskMiningServiceName);
                return null;
            }
        }

        /// <summary>
        /// Merges the company, tenant, key bundle and study from the upload context with the
        /// relative paths of files already in the dataset into one StartUploadInfo.
        /// </summary>
        private async Task<StartUploadInfo> LoadDatasetContents(Dataset dataset, UploadStartResponse content)
        {
            Logger.LogInformation($"Indexing dataset contents ...");
            try
            {
                var existingFiles = await ListAllDatasetFilesAsync(dataset).ConfigureAwait(false);
                Logger.LogInformation(
                    $"Dataset contents indexed, {existingFiles.Count} already uploaded");
                return new StartUploadInfo
                {
                    CompanyId = content.CompanyId,
                    TenantId = content.TenantId,
                    PublicKeyBundle = content.PublicKeyBundle,
                    StudyId = content.StudyId,
                    ExistingFiles = existingFiles
                };
            }
            catch (Exception e)
            {
                HandleApiRequestException(e, FetchingDatasetContentsFailed, AiCenterServiceName);
                return null;
            }
        }

        /// <summary>
        /// Blob names are made relative by cutting everything up to and including the
        /// "{ProjectId}/{Id}/" prefix. For example, "p1/d1/sub/a.json" becomes "sub/a.json".
        /// Directory entries are listed recursively, using their relative path as the subpath, and
        /// the short delays pace the requests.
        /// </summary>
        private async Task<List<string>> ListAllDatasetFilesAsync(Dataset dataset, string subpath = "")
        {
            var directoryName = $"{dataset.ProjectId}/{dataset.Id}/";
            Logger.LogInformation($"Indexing dataset {dataset.Name} ({dataset.Id}), prefix: {subpath}...");
            async Task<List<string>> ListFiles(CancellationToken token)
            {
                // Created inside ListFiles, so each run through RetryService.DoAsync starts from
                // an empty list rather than adding to a partial earlier result.
                var result = new List<string>();

                string continuationToken = null;
                while (true)
                {
                    var response = await AifClient.DatasetFiles
                                                  .ListFilesAsync(dataset,
                                                                  subpath,
                                                                  pageSize: 1000,
                                                                  continuationToken)
                                                  .ConfigureAwait(false);
                    result.AddRange(response.Data.Items.Where(x => x.BlobType == "FILE")
                                            .Select(x => x.BlobName.Substring(
                                                        x.BlobName.IndexOf(directoryName) + directoryName.Length)));

                    await Task.Delay(TimeSpan.FromMilliseconds(50), token);

                    var directories = response.Data.Items.Where(x => x.BlobType == "DIRECTORY");
                    foreach (var directory in directories)
                    {
                        var relativePath = directory.BlobName.Substring(
                            directory.BlobName.IndexOf(directoryName) + directoryName.Length);
                        var dirFiles =
                            await ListAllDatasetFilesAsync(dataset, relativePath).ConfigureAwait(false);
                        result.AddRange(dirFiles);

                        await Task.Delay(TimeSpan.FromMilliseconds(25), token);
                    }

                    // Paging stops when the server returns the token just used, including null on
                    // a single-page first call, or when the next token is null. For example: null,
                    // then "t1", then "t1" again means two pages are read.
                    if (continuationToken == response.Data.NextPageToken)
                    {
                        break;
                    }

                    continuationToken = response.Data.NextPageToken;

                    await Task.Delay(TimeSpan.FromMilliseconds(50), token);
                    if (continuationToken == null)
                    {
                        break;
                    }
                }

                return result;
            }

            var filesAlreadyAdded = await RetryService.DoAsync(ListFiles, TimeSpan.FromMilliseconds(50));

            Logger.LogInformation(
                $"Indexing dataset {dataset.Name} ({dataset.Id}), prefix: {subpath} DONE; {filesAlreadyAdded.Count} found");
            return filesAlreadyAdded;
        }

        /// <summary>
        /// Requires a letter followed by 4 to 39 letters, digits, underscores, spaces or dashes, so
        /// names are 5 to 40 characters long. For example, "Study 1" passes, while "1abcd" and
        /// "Abcd" fail.
        /// </summary>
        private static bool IsValidStudyName(string studyName)
        {
            return !String.IsNullOrWhiteSpace(studyName) &&
                   Regex.IsMatch(studyName, "^[A-Za-z][A-Za-z0-9_ -]{4,39}$");
        }

        #endregion

        /// <summary>
        /// Builds the user-facing message, adding a hint for 401 (session expired) or 403 (missing
        /// permissions for the named service). It logs that message along with the status and
        /// response body, then, by default, throws AppException with only the message text and the
        /// original exception as its inner exception.
        /// </summary>
        private void HandleApiRequestException(Exception e, string friendlyMessage, string serviceName,
                                               bool rethrowException = true)
        {
            var newLine = System.Environment.NewLine;
            var exceptionMessage = friendlyMessage;
            if (e is ApiRequestException apiRequestException)
            {
                var httpCode = apiRequestException.Response?.StatusCode;
                if(httpCode != null) {
                    switch (httpCode.Value)
                    {
                        case HttpStatusCode.Unauthorized:
                            exceptionMessage += newLine + newLine +
                                    "Server response indicates that your session might be expired, please restart the app.";
                            break;
                        case HttpStatusCode.Forbidden:
                            exceptionMessage += newLine + newLine +
                                    $"Server response indicates that you might lack necessary permissions to access {serviceName} service.";
                            break;
                    }
                }

                //we are aware that UiPath.Portal.Client.Core.Abstractions.Response.HttpResponse.ContentString may be too long,
                //but it is not HandleApiRequestException responsibility to trim it
                var errorMessage = exceptionMessage + ";\n" +
                                    $"HTTP Code: {httpCode};\n" +
                                    "Response: " + apiRequestException.Response
                                                                      ?.ContentString;

                Logger.LogError(apiRequestException, errorMessage);
            }
            else
            {
                Logger.LogError(e, friendlyMessage);
            }

            if (rethrowException)
            {
                throw new AppException(exceptionMessage, e);
            }
        }
    }
}
