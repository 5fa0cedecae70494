namespace UiPath.TaskMining.Uploader.Core.Model;

/// <summary>
/// The two blobs one captured action zip is split into.
/// </summary>
public enum CapturedActionEntryKind
{
    Screenshot,
    ZippedData
}
