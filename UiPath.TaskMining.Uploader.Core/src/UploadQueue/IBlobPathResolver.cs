namespace UiPath.TaskMining.Uploader.Core.UploadQueue;

/// <summary>
/// Gives the path in the dataset of a blob named after the captured file it comes from.
/// </summary>
public interface IBlobPathResolver
{
    string ResolveBlobPath(string blobName);
}
