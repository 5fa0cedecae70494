/*
 * Backs the screen where the user picks a Task Mining project, an AiFabric project, a dataset or a
 * new study name, and a directory to upload. Data work is delegated to a StartUploadModel built in
 * the constructor, which gets this view model as its directory-scanning listener, so scanning
 * progress comes back through the listener callbacks into bindable properties. Picking an AiFabric
 * project sets it on the model and then rebuilds the dataset list; picking a dataset sets the
 * model's active dataset. Upload validity is recomputed from the model whenever the start
 * command's can-execute is queried. InitializeAsync fills the lists, and RefreshAsync repeats the
 * same steps after a model refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using UiPath.Portal.Client;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.TaskMining.Uploader.App.Config;
using UiPath.TaskMining.Uploader.App.Core;
using UiPath.TaskMining.Uploader.App.Core.Helpers;
using UiPath.TaskMining.Uploader.App.Core.Mvvm;
using UiPath.TaskMining.Uploader.App.Core.Mvvm.Commands;
using UiPath.TaskMining.Uploader.App.Core.Services;
using UiPath.TaskMining.Uploader.App.Models;
using UiPath.TaskMining.Uploader.Core.Extensions;
using Project = UiPath.Portal.Client.AiFabric.Models.Project;
using System.Windows;
using UiPath.TaskMining.Uploader.App.Views;

namespace UiPath.TaskMining.Uploader.App.ViewModels
{
	public class StartUploadViewModel : AppViewModel, IDirectoryScanningEventsListener
	{
		/// <summary>
		/// Sentinel placed first in every dataset list. Selecting it, compared by reference, means
		/// a new dataset named by StudyName is wanted, and the model's active dataset is cleared.
		/// </summary>
		private static readonly Dataset NewDatasetEntry = new()
		{
			Name = "<Create new>"
		};
		
		private readonly ILogger<StartUploadViewModel> _logger;
		private ValidationState _validationState = new ValidationState();

		private IReadOnlyCollection<Dataset> _datasets;
		private long _dataSetSize;
		private string _directoryPath;
		private string _directoryInfo;
		private int _filesCount;
		private bool _isDirectoryScanning;
		private bool _isNewDatasetSelected;
		private bool _isCloudStorage;
		private bool _isSlowStorage;
		private DirectoryScanningThreshold _scanningThreshold;
		private Dataset _selectedDataset;
		private string _studyName;
		private IReadOnlyCollection<Project> _aifProjects;
		private Project _selectedAifProject;
		private IReadOnlyCollection<UiPath.Portal.Client.TaskMining.Models.Project> _projects;
		private UiPath.Portal.Client.TaskMining.Models.Project _selectedProject;
		private bool _dataLoaded;

		/// <summary>
		/// Reads the "Endpoints" and "Limits" configuration sections; the limits feed both the
		/// model and the two threshold properties used by GetScanningThreshold.
		/// </summary>
		public StartUploadViewModel(AppStore store, IAppNavigation navigation, IConfiguration config,
			IFileSystemService fileSystemService, ILoggerFactory loggerFactory)
			:
			base(store, config.GetSection("Endpoints").Get<EnvironmentConfig>(), navigation)
		{
			_logger = loggerFactory.CreateLogger<StartUploadViewModel>();

			var limits = config.GetSection("Limits").Get<LimitsConfig>();

			Model = new StartUploadModel(store, Environment, limits, fileSystemService, this,
				loggerFactory.CreateLogger<StartUploadModel>());

			DirectoryInfo = string.Empty;
			MinAllowedLimit = limits.MinAllowedActionsToUpload;
			EnoughAllowedLimit = limits.EnoughActionsToUpload;

			StartUploadCommand = new DelegateCommand(StartUpload, CanStartUpload);
			LoadDirectoryCommand = new DelegateCommand(LoadDirectory, CanLoadDirectory);
			CancelLoadDirectoryCommand = new DelegateCommand(CancelLoadDirectory);
			RefreshCommand = new DelegateCommand(RefreshAsync);
			ReloadDatasetsCommand = new DelegateCommand(ReloadDatasets, CanReloadDatasets);
		}

		public override void OnReload()
		{
			// A tenant other than the one the model was loaded for makes every list stale, so a
			// full refresh replaces them all. If both tenants are null they compare equal and no
			// refresh happens.
			if (Store.Authority?.Tenant?.Id != Model.Tenant?.Id)
			{
				RefreshAsync();
				return;
			}

			// With no active dataset but a new name set, the datasets are reloaded. The list is
			// replaced only if the reload ran to completion, while validation is recomputed at
			// once, before the reload finishes.
			if (Model.ActiveDataset == null && Model.NewDatasetName != null && Model.CanReloadDatasets())
			{
				Model
					.ReloadDatasetsAsync()
					.ContinueWith(_ => Datasets = FetchDatasets(), TaskContinuationOptions.OnlyOnRanToCompletion)
					.RunAndForget(_logger);
				
				ValidationState = Model.CheckCanStartUpload();
			}
		}

		public bool DataLoaded
		{
			get => _dataLoaded;
			set
			{
				_dataLoaded = value;
				RaisePropertyChanged();
			}
		}

		private StartUploadModel Model { get; }
		public uint EnoughAllowedLimit { get; }
		public uint MinAllowedLimit { get; }

		public string StudyName
		{
			get => _studyName;
			set
			{
				_studyName = value;
				// Keeps the model's new-dataset name in step; the change notification then
				// re-queries StartUploadCommand through RaisePropertyChanged.
				Model.NewDatasetName = StudyName;
				RaisePropertyChanged();
			}
		}

		public string DirectoryPath
		{
			get => _directoryPath;
			private set
			{
				_directoryPath = value;
				RaisePropertyChanged();
			}
		}

		public string DirectoryInfo
		{
			get => _directoryInfo;
			private set
			{
				_directoryInfo = value;
				RaisePropertyChanged();
			}
		}

		public long DataSetSize
		{
			get => _dataSetSize;
			private set
			{
				_dataSetSize = value;
				RaisePropertyChanged();
			}
		}

		public int FilesCount
		{
			get => _filesCount;
			private set
			{
				if (value == _filesCount) return;
				_filesCount = value;
				RaisePropertyChanged();
			}
		}

		public bool IsDirectoryScanning
		{
			get => _isDirectoryScanning;
			private set
			{
				_isDirectoryScanning = value;
				RaisePropertyChanged();
				// CanLoadDirectory depends on this flag, so the load command must be re-queried
				// whenever it changes.
				LoadDirectoryCommand.RaiseCanExecuteChanged();
			}
		}

		public bool IsSlowStorage
		{
			get => _isSlowStorage;
			private set
			{
				_isSlowStorage = value;
				RaisePropertyChanged();
			}
		}
		


		public bool IsCloudStorage
		{
			get => _isCloudStorage;
			private set
			{
				_isCloudStorage = value;
				RaisePropertyChanged();
			}
		}
		
		public DirectoryScanningThreshold ScanningThreshold
		{
			get => _scanningThreshold;
			private set
			{
				if (value == _scanningThreshold) return;
				
				_scanningThreshold = value;
				RaisePropertyChanged();
			}
		}

		public bool IsNewDatasetSelected
		{
			get => _isNewDatasetSelected;
			private set
			{
				_isNewDatasetSelected = value;
				RaisePropertyChanged();
			}
		}

		public IReadOnlyCollection<UiPath.Portal.Client.TaskMining.Models.Project> Projects
		{
			get => _projects;
			set
			{
				_projects = value;
				RaisePropertyChanged();
			}
		}

		public UiPath.Portal.Client.TaskMining.Models.Project SelectedProject
		{
			get => _selectedProject;
			set
			{
				_selectedProject = value;
				// The switch on the model runs without being awaited, so the change notification
				// is raised before the model has switched.
				SwitchTmProject(SelectedProject);
				RaisePropertyChanged();
			}
		}

		public IReadOnlyCollection<Project> AifProjects
		{
			get => _aifProjects;
			private set
			{
				_aifProjects = value;
				RaisePropertyChanged();
			}
		}

		public Project SelectedAifProject
		{
			get => _selectedAifProject;
			set
			{
				_selectedAifProject = value;
				SwitchAifProject(SelectedAifProject);
				RaisePropertyChanged();
				// CanReloadDatasets asks the model, so the reload command is re-queried after each
				// project change.
				ReloadDatasetsCommand.RaiseCanExecuteChanged();
			}
		}

		public IReadOnlyCollection<Dataset> Datasets
		{
			get => _datasets;
			private set
			{
				// FetchDatasets builds a new list on every call, so this check only skips
				// assigning the very same instance.
				if (Equals(value, _datasets)) return;
				_datasets = value;
				RaisePropertyChanged();

				// Switch back to the '<Create new>' entry after reloading
				// because SwitchDataset for the selected dataset
				// is not guaranteed to be called
				if (SelectedDataset != NewDatasetEntry)
				{
					// The reset to the sentinel runs after a 100 ms delay and is not awaited;
					// failures are only logged by RunAndForget.
					Task
						.Delay(TimeSpan.FromMilliseconds(100))
						.ContinueWith(_ => SelectedDataset = NewDatasetEntry)
						.RunAndForget(_logger);
				}
			}
		}

		public Dataset SelectedDataset
		{
			get => _selectedDataset;
			set
			{
				if (Equals(value, _selectedDataset)) return;
				_selectedDataset = value;
				RaisePropertyChanged();
				// Must be set before SwitchDataset, which branches on this flag rather than on the
				// dataset passed to it.
				IsNewDatasetSelected = NewDatasetEntry == SelectedDataset;
				SwitchDataset(SelectedDataset);
			}
		}

		public ValidationState ValidationState
		{
			get => _validationState;
			set
			{
				_validationState = value;
				RaisePropertyChanged();
			}
		}

		private async void SwitchTmProject(UiPath.Portal.Client.TaskMining.Models.Project selectedProject)
		{
			await Model
				.SetActiveTmProjectAsync(selectedProject)
				.ConfigureAwait(false);
		}

		private async void SwitchAifProject(Project project)
		{
			await Model
				.SetActiveAifProjectAsync(project)
				.ConfigureAwait(false);

			// Populate the dataset drop-down with the new values
			// and switch to new dataset
			Datasets = FetchDatasets();
		}

		private async void SwitchDataset(Dataset dataset)
		{
			if (IsNewDatasetSelected)
			{
				await Model
					.SetActiveDatasetAsync(null)
					.ConfigureAwait(false);
			}
			else
			{
				await Model.SetActiveDatasetAsync(dataset).ConfigureAwait(false);
			}

			await Task.CompletedTask.ConfigureAwait(false);
		}

		/// <summary>
		/// True once FilesCount reaches MinAllowedLimit, e.g. with a limit of 100, 99 files gives
		/// false and 100 gives true. Its change is raised from RaisePropertyChanged whenever
		/// FilesCount or DataSetSize changes.
		/// </summary>
		public bool IsMinLimitReached
		{
			get => FilesCount >= MinAllowedLimit;
		}

		#region Commands

		public IDelegateCommand StartUploadCommand { get; }
		public IDelegateCommand LoadDirectoryCommand { get; }
		public IDelegateCommand CancelLoadDirectoryCommand { get; }
		public IDelegateCommand ReloadDatasetsCommand { get; }
		public IDelegateCommand RefreshCommand { get; }

		#endregion

		/// <summary>
		/// Order matters: the model loads first, then the lists are copied from it. Setting
		/// SelectedAifProject starts its own dataset fetch, and the list is fetched again here
		/// directly. DataLoaded is set only on success, but Ready is set either way so the screen
		/// leaves its loading state.
		/// </summary>
		public override async Task InitializeAsync(object context = null)
		{
			try
			{
				await Model.InitializeAsync().ConfigureAwait(false);

				Projects = Model.TaskMiningProjects;
				AifProjects = Model.Projects;
				SelectedAifProject = Model.ActiveAifProject;
				Datasets = FetchDatasets();

				DataLoaded = true;
				ValidationState = Model.CheckCanStartUpload();
			}
			catch (Exception exc)
			{
				var status = "Failed to fetch the necessary data, error details: " + exc.Message;
				ErrorMessage = status;
				_logger.LogError(status);
			}

			Ready = true;
		}

		#region Command-bound handlers

		private bool CanStartUpload(object parameter)
		{
			// Has a side effect: every can-execute query also refreshes the ValidationState shown
			// to the user.
			ValidationState = Model.CheckCanStartUpload();
			return !ValidationState.HasErrors;
		}

		private async void RefreshAsync(object parameter = null)
		{
			// Ready stays false for the whole refresh and is restored after both success and
			// failure.
			Ready = false;

			try
			{
				await Model.RefreshAsync().ConfigureAwait(false);

				Projects = Model.TaskMiningProjects;
				AifProjects = Model.Projects;
				SelectedAifProject = Model.ActiveAifProject;
				Datasets = FetchDatasets();

				DataLoaded = true;
				ValidationState = Model.CheckCanStartUpload();
			}
			catch (Exception exc)
			{
				var status = "Failed to fetch the necessary data, error details: " + exc.Message;
				ErrorMessage = status;
				_logger.LogError(status);
			}

			Ready = true;
		}

		private async void StartUpload(object obj)
		{
			// Validation is checked again here because the command can run after the model's state
			// has changed since the last can-execute query.
			if (!CanStartUpload(obj))
				return;

			try
			{
				ErrorMessage = null;
				Busy = true;

				// ConfigureAwait(true) resumes on the captured context, so the navigation and
				// property updates that follow run there.
				var result = await Model.StartUploadAsync().ConfigureAwait(true);

				if (result.Successful)
				{
					NavigationService.Navigate<UploadView>(null);
					return;
				}

				ErrorMessage = result.ErrorMessage;

				// Update dataset list
				Datasets = FetchDatasets();
			}
			catch (Exception e)
			{
				ErrorMessage = e.Message;
			}
			finally
			{
				Busy = false;
			}
		}

		private bool CanLoadDirectory(object parameter)
		{
			return !IsDirectoryScanning;
		}

		private void LoadDirectory(object parameter)
		{
			Model
				.LoadDirectoryAsync()
				.RunAndForget(_logger);
		}

		private void CancelLoadDirectory(object parameter)
		{
			Model
				.CancelDirectoryScanningAsync()
				.RunAndForget(_logger);
		}

		private bool CanReloadDatasets(object parameter)
		{
			return Model.CanReloadDatasets();
		}

		private void ReloadDatasets(object parameter)
		{
			Model
				.ReloadDatasetsAsync()
				.ContinueWith(_ => Datasets = FetchDatasets(), TaskContinuationOptions.OnlyOnRanToCompletion)
				.RunAndForget(_logger);
		}

		#endregion

		protected override void RaisePropertyChanged([CallerMemberName] string propertyName = null)
		{
			base.RaisePropertyChanged(propertyName);

			// Cascades from one property change to others: path, name and dataset changes re-query
			// the start command, and count or size changes rebuild the DirectoryInfo text and
			// IsMinLimitReached. DirectoryInfo itself has no case, so setting it here does not
			// recurse further.
			switch (propertyName)
			{
				case nameof(ErrorMessage):
					break;
				case nameof(DirectoryPath):
				case nameof(StudyName):
				case nameof(SelectedDataset):
					StartUploadCommand.RaiseCanExecuteChanged();
					return;

				case nameof(FilesCount):
				case nameof(DataSetSize):
					DirectoryInfo =
						$"Files: {FilesCount} | Size: {DataSetSize.BytesToFriendlySize()}";
					RaisePropertyChanged(nameof(IsMinLimitReached));
					StartUploadCommand.RaiseCanExecuteChanged();
					break;
			}
		}

		private IReadOnlyCollection<Dataset> FetchDatasets()
		{
			// The sentinel is always first; a null model list yields a list holding only the
			// sentinel.
			return new[] { NewDatasetEntry }
				.Concat(Model.Datasets ?? Enumerable.Empty<Dataset>())
				.ToList();
		}

		#region IDirectoryScanningEventsListener

		/// <summary>
		/// Exceptions from InitializeAsync are logged and rethrown from this async void method.
		/// </summary>
		public async void Initialize()
		{
			try
			{
				await InitializeAsync().ConfigureAwait(false);
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Initialization failed");
				throw;
			}
		}

		public void OnDirectoryScanningStateChanged(bool isDirectoryScanning)
		{
			IsDirectoryScanning = isDirectoryScanning;

			// While scanning, a placeholder text is shown; afterwards the stats text is shown, or
			// null if no source was assigned.
			if (isDirectoryScanning)
			{
				DirectoryInfo = "Scanning directory...";
				return;
			}

			DirectoryInfo = Model.DirectorySource != null
				? $"Files: {FilesCount} | Size: {DataSetSize.BytesToFriendlySize()}"
				: null;
		}

		public void OnDirectoryScanningSourceAssigned()
		{
			DirectoryPath = Model.DirectorySource.Path;
		}

		public void OnDirectoryScanningError(Exception exception)
		{
			// Shows the full exception text, not just its message.
			MessageBox.Show(
				$"Error when trying to load path {DirectoryPath}; Error details: {exception}");
		}

		public void OnDirectoryScanningSourceAttributesChanged()
		{
			IsSlowStorage = Model.IsSlowStorage;
			IsCloudStorage = Model.IsCloudStorage;
		}

		public void OnDirectoryScanningStatsUpdated()
		{
			// Expects the model's directory source to be assigned when stats are reported.
			var source = Model.DirectorySource;
			FilesCount = source.FetchedFiles.Count;
			DataSetSize = source.TotalSize;

			ScanningThreshold = GetScanningThreshold(FilesCount);
		}

		/// <summary>
		/// Both bounds are exclusive upper limits. With limits of 100 and 1000, 50 files gives
		/// LessThanMin, 500 gives LessThanEnough and 1000 gives MoreThanEnough.
		/// </summary>
		private DirectoryScanningThreshold GetScanningThreshold(in int filesCount)
		{
			if (filesCount < MinAllowedLimit)
				return DirectoryScanningThreshold.LessThanMin;

			if (filesCount < EnoughAllowedLimit)
				return DirectoryScanningThreshold.LessThanEnough;

			return DirectoryScanningThreshold.MoreThanEnough;
		}

		#endregion
	}
}
