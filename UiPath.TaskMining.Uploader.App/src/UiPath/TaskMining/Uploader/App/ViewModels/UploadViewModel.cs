/*
 * Backs the upload-progress screen. The constructor builds an UploadQueue whose progress reports
 * go through Progress<T> callbacks into HandleUploadQueueCallback and IsFetching, and a
 * TaskMiningClient built from the store's authority. InitializeAsync starts the queue with the
 * store's upload context and records the upload in history. When a report marks the upload done,
 * HandleUploadCompleted either shows the failure or reports the upload status to the portal and
 * then notifies the analyzer gateway, showing a fixed support message if either step fails.
 * Cancelling asks for confirmation, cancels the queue and navigates back.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Threading.Tasks;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.TaskMining;
using UiPath.Portal.Client.TaskMining.Models;
using UiPath.TaskMining.Uploader.App.Config;
using UiPath.TaskMining.Uploader.App.Core;
using UiPath.TaskMining.Uploader.App.Core.Helpers;
using UiPath.TaskMining.Uploader.App.Core.Model;
using UiPath.TaskMining.Uploader.App.Core.Mvvm;
using UiPath.TaskMining.Uploader.App.Core.Mvvm.Commands;
using UiPath.TaskMining.Uploader.App.Core.Services;
using UiPath.TaskMining.Uploader.App.Views;

namespace UiPath.TaskMining.Uploader.App.ViewModels
{
	public class UploadViewModel : AppViewModel
	{
		/// <summary>
		/// Shown when the files were uploaded but the status report or the gateway notification
		/// failed.
		/// </summary>
		private const string UploadCompleteButNotificationFailedMessage =
			"Data was uploaded successfully, but failed finalize the upload. " +
			"Please contact UiPath customer support with company name, email and study name to request data analysis.";

		private int _uploaded;
		private int _total;
		private int _existing;
		private bool _isFinished;
		private bool _isFailed;
		private double _progress;
		private string _errorMessage;
		private string _statusMessage = StartStatusMessage;
		private const string StartStatusMessage = "Getting ready to upload study ...";
		private string _studyName;
		private readonly UploadQueue _uploadQueue;
		private readonly ILogger _logger;
		private readonly UploadHistoryService _uploadHistory;
		private readonly IAnalyzerGatewayService _analyzerGateway;
		private bool _isFetching;
		private double _uploadingSpeed;

		public UploadViewModel(
			AppStore store,
			IAppNavigation navigation,
			IOptionsSnapshot<UploadingConfig> uploading,
			IOptionsSnapshot<EnvironmentConfig> endpoints,
			ILoggerFactory loggerFactory,
			UploadHistoryService uploadHistory,
			IAnalyzerGatewayService analyzerGateway
		)
			: base(store, endpoints.Value, navigation)
		{
			_uploadHistory = uploadHistory;
			_analyzerGateway = analyzerGateway;
			_logger = loggerFactory.CreateLogger<UploadViewModel>();
			// Progress<T> posts its callbacks to the synchronization context captured here, so the
			// queue's reports reach the property setters on that context.
			_uploadQueue = new UploadQueue(
				uploading.Value, loggerFactory,
				new Progress<UploadProgress>(HandleUploadQueueCallback),
				new Progress<bool>(isFetching => IsFetching = isFetching));
			var authority = Store.Authority;
			// Requires the store's authority to have both an organization and a tenant set;
			// neither is null-checked.
			var portalAuthority = new PortalAuthority(store.HttpHandler, authority.Organization.LogicalName,
				authority.Tenant.LogicalName);
			var portalEndpoints = new TaskMiningEndpoints(endpoints.Value.TaskMiningService);
			StudyName = Store.Dataset.Name;
			TaskMiningClient = new TaskMiningClient(portalAuthority, portalEndpoints);
			CancelUploadCommand = new DelegateCommand(CancelCommandExecute);
			GoBackCommand = new DelegateCommand(GoBackCommandExecute);
		}

		public IDelegateCommand GoBackCommand { get; set; }
		public IDelegateCommand CancelUploadCommand { get; set; }
		public string StudyName
		{
			get => _studyName;
			set
			{
				_studyName = value;
				RaisePropertyChanged();
			}
		}
		public int Uploaded
		{
			get => _uploaded;
			set
			{
				_uploaded = value;
				RaisePropertyChanged();
			}
		}

		public int Total
		{
			get => _total;
			set
			{
				_total = value;
				RaisePropertyChanged();
			}
		}

		public int Existing
		{
			get => _existing;
			set
			{
				_existing = value;
				RaisePropertyChanged();
			}
		}

		public string StatusMessage
		{
			get => _statusMessage;
			set
			{
				_statusMessage = value;
				RaisePropertyChanged();
			}
		}

		public string ErrorMessage
		{
			get => _errorMessage;
			set
			{
				_errorMessage = value;
				RaisePropertyChanged();
			}
		}

		public bool IsFinished
		{
			get => _isFinished;
			set
			{
				_isFinished = value;
				RaisePropertyChanged();
			}
		}

		public bool IsFailed
		{
			get => _isFailed;
			set
			{
				_isFailed = value;
				RaisePropertyChanged();
			}
		}

		public double Progress
		{
			get => _progress;
			set
			{
				_progress = value;
				RaisePropertyChanged();
			}
		}

		public double UploadingSpeed
		{
			get => _uploadingSpeed;
			set
			{
				_uploadingSpeed = value;
				RaisePropertyChanged();
			}
		}

		public bool IsFetching
		{
			get => _isFetching;
			private set
			{
				_isFetching = value;
				RaisePropertyChanged();
			}
		}

		protected ITaskMiningClient TaskMiningClient { get; }

		public override Task InitializeAsync(object context = null)
		{
			StatusMessage = StartStatusMessage;
			StudyName = Store.Dataset.Name;
			// The queue is started but not awaited; progress arrives only through
			// HandleUploadQueueCallback. The returned task is the history update.
			_uploadQueue.Upload(Store.UploadQueueContext);

			return _uploadHistory.TryAddFromStore(Store);
		}

		private async void HandleUploadQueueCallback(UploadProgress uploadProgress)
		{
			Progress = uploadProgress.Progress;
			Uploaded = uploadProgress.Uploaded;
			// Total shown excludes previously uploaded files, e.g. 120 total with 20 existing
			// gives 100. Speed is the uploaded count per elapsed minute, e.g. 30 files in 2
			// minutes gives 15.0.
			Total = uploadProgress.Total - uploadProgress.Existing;
			Existing = uploadProgress.Existing;
			UploadingSpeed = uploadProgress.Uploaded / uploadProgress.Duration.TotalMinutes;

			StatusMessage =
				$"{Uploaded} out of {Total} files uploaded; previously uploaded: {Existing}\n" +
				$"Uploading speed: {UploadingSpeed:#0.0} files per minute";

			IsFinished = uploadProgress.Done;
			IsFailed = uploadProgress.Failed;

			if (uploadProgress.Done)
			{
				await HandleUploadCompleted(uploadProgress);
			}
		}

		private async Task HandleUploadCompleted(UploadProgress uploadProgress)
		{
			_logger.LogInformation("Upload complete, handling the upload status...");

			if (uploadProgress.Failed)
			{
				var errorMessage = "Data upload has failed.";

				if (uploadProgress.Exception != null)
				{
					// Picks the reason: an inner IOException gets a storage-connection prefix, any
					// other inner exception gives its own message, and with no inner exception the
					// outer message is used.
					var reason = uploadProgress.Exception.InnerException switch
					{
						System.IO.IOException ioException => "Possible lost connection to data storage. " +
						                                     ioException.Message,
						{ } e => e.Message,
						null => uploadProgress.Exception.Message
					};
					errorMessage += $" Error details: {reason}";
				}

				IsFailed = true;
				ErrorMessage = errorMessage;
				_logger.LogError(uploadProgress.Exception, errorMessage);
				return;
			}

			_logger.LogInformation("Upload completed, notifying the analyzer gateway");

			// Calculate skipped count, more info -> check logs
			var skippedCount = Total - Uploaded;
			var existingMessage = Existing > 0 ? $"\n{Existing} were uploaded previously" : string.Empty;
			var skippedMessage = skippedCount > 0 ? $"\n{skippedCount} files were skipped, more information in logs" : string.Empty;

			// With nothing uploaded, the message says that all existing files had been uploaded
			// before.
			StatusMessage = Uploaded > 0
				? $"{Uploaded} out of {Total} files uploaded{existingMessage}{skippedMessage}"
				: $"All {Existing} files were previously uploaded{skippedMessage}";

			var prepareStudyContext = new UploadStatusPayload
			{
				ProjectId = Store.TaskMiningProject.Id,
				StudyId = Store.UploadContext.StudyId,
				UploadedFiles = uploadProgress.Uploaded,
				SizeOfUploadedFiles = 0
			};
			try
			{
				await TaskMiningClient.Studies.ReportUploadStatusAsync(prepareStudyContext);
			}
			catch (Exception exception)
			{
				_logger.LogError(exception, "Failed to report the upload status");
				ErrorMessage = UploadCompleteButNotificationFailedMessage;
				return;
			}

			// The gateway call runs on a thread-pool thread, and only after the status report
			// succeeded.
			if (!await Task.Run(() => _analyzerGateway.TryNotifyUpload(StudyName, uploadProgress.Uploaded)))
			{
				ErrorMessage = UploadCompleteButNotificationFailedMessage;
			}
		}

		private void CancelCommandExecute(object obj)
		{
			_logger.LogInformation("Upload cancel request: prompting confirmation");

			var dialog = new TaskDialog()
			{
				Caption = "Upload cancel confirmation",
				Text = "Are you sure you want to cancel the upload?",
				StandardButtons = TaskDialogStandardButtons.Yes | TaskDialogStandardButtons.No
			};
			var result = dialog.Show();

			if (result != TaskDialogResult.Yes)
				return;

			_logger.LogInformation("Upload cancel request: user confirmed, cancelling the upload");
			_uploadQueue.Cancel(true);
			// We don't want to change progress state from here
			// deleting the dataset then could lead it to lost its integrity
			NavigationService?.Navigate<StartUploadView>();
		}

		private void GoBackCommandExecute(object obj)
		{
			// Cleared before leaving so the finished state does not stay set on this view model.
			IsFinished = false;
			NavigationService?.Navigate<StartUploadView>();
		}
	}
}
