namespace UiPath.TaskMining.Uploader.Core.Model;

/// <summary>
/// Parts read from the name of a batch or image file: its date folder (yyyy.MM.dd), its user and its index.
/// </summary>
public class UploadingFileInfo
{
    public string Date { get; set; }

    public string UserId { get; set; }

    public string Id { get; set; }
}
