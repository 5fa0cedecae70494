namespace UiPath.TaskMining.Uploader.Core.Model;

public enum TransportFileOutcome
{
    /// <summary>Not transported yet.</summary>
    Unset,

    Success,

    Cancelled,

    /// <summary>The file could not be opened or read.</summary>
    AccessFailed,

    /// <summary>The file content is not what an upload needs (e.g. a broken zip): trying again gives the same.</summary>
    Fail,

    /// <summary>Something the upload needs beside the file (e.g. its signed URL) was missing.</summary>
    PreconditionFailed,

    /// <summary>Sending failed; the file may be tried again.</summary>
    TransportFailed
}
