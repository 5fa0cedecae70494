namespace UiPath.TaskMining.Uploader.Core.Model;

/// <summary>
/// Upload state of a single file.
/// </summary>
public enum FileUploadStatus
{
    Uploading,
    Uploaded,
    FirstChanceFail
}
