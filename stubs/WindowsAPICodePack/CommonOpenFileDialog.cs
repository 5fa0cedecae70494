// Stand-in for the Windows API Code Pack's CommonOpenFileDialog as a folder picker (WinForms FolderBrowserDialog), the
// one way its caller uses it.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog : IDisposable
    {
        private CommonDialog _dialog;

        public bool IsFolderPicker { get; set; }

        public bool Multiselect { get; set; }

        public bool EnsureFileExists { get; set; }

        public bool EnsurePathExists { get; set; }

        public bool EnsureReadOnly { get; set; }

        public bool EnsureValidNames { get; set; }

        /// <summary>No WinForms counterpart: kept, not used.</summary>
        public bool AddToMostRecentlyUsedList { get; set; }

        /// <summary>No WinForms counterpart: kept, not used.</summary>
        public bool AllowNonFileSystemItems { get; set; }

        /// <summary>No WinForms counterpart: kept, not used.</summary>
        public bool ShowPlacesList { get; set; }

        /// <summary>
        /// The folder chosen.
        /// </summary>
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            _dialog?.Dispose();
            var folderDialog = new FolderBrowserDialog { ShowNewFolderButton = false };
            _dialog = folderDialog;
            if (folderDialog.ShowDialog() != DialogResult.OK)
            {
                return CommonFileDialogResult.Cancel;
            }

            FileName = folderDialog.SelectedPath;
            return CommonFileDialogResult.Ok;
        }

        public void Dispose()
        {
            _dialog?.Dispose();
            _dialog = null;
        }
    }
}
