using System.Windows;
using Microsoft.WindowsAPICodePack.Dialogs;
using UiPath.TaskMining.Uploader.App.Config;

namespace UiPath.TaskMining.Uploader.App.Components
{
    /// <summary>
    /// Asks whether to upload a folder holding fewer actions than the analysis needs for good results.
    /// </summary>
    public class DatasetTooSmallDialog
    {
        private readonly LimitsConfig _limits;

        public DatasetTooSmallDialog(LimitsConfig limits)
        {
            _limits = limits;
        }

        /// <summary>
        /// May be called from any thread; the dialog shows on the UI thread. Yes: upload anyway.
        /// </summary>
        public TaskDialogResult Show()
        {
            var dialog = new TaskDialog
            {
                Caption = "Not enough actions",
                Text = $"The selected folder holds fewer than {_limits.EnoughActionsToUpload} actions, " +
                       "which the analysis needs for best results. Upload it anyway?",
                StandardButtons = TaskDialogStandardButtons.Yes | TaskDialogStandardButtons.No,
                StartupLocation = TaskDialogStartupLocation.CenterOwner
            };

            return Application.Current.Dispatcher.Invoke(() => dialog.Show());
        }
    }
}
