using System;

namespace UiPath.TaskMining.Uploader.App.Models
{
    /// <summary>
    /// Told by StartUploadModel how the scan of the chosen folder goes.
    /// </summary>
    public interface IDirectoryScanningEventsListener
    {
        void OnDirectoryScanningStateChanged(bool isDirectoryScanning);

        void OnDirectoryScanningSourceAssigned();

        void OnDirectoryScanningError(Exception exception);

        /// <summary>
        /// The folder turned out slow or in cloud storage.
        /// </summary>
        void OnDirectoryScanningSourceAttributesChanged();

        void OnDirectoryScanningStatsUpdated();
    }
}
