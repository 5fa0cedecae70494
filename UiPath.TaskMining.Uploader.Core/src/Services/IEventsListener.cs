using System;
using UiPath.TaskMining.Uploader.Core.Model;

namespace UiPath.TaskMining.Uploader.Core.Services;

/// <summary>
/// Receives upload state, progress and per-file status from UploadQueue; NullEventsListener stands
/// in when none is set.
/// </summary>
public interface IEventsListener
{
    void OnUploadingStatusChanged(bool isUploading, Exception exception);

    void OnUploadingProgress(uint uploadedFilesCount, uint failedFilesCount, TimeSpan duration);

    void OnFileUploadStatusChanged(string file, FileUploadStatus status, TransportFileResult result);
}
