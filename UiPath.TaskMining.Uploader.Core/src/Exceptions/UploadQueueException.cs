using System;

namespace UiPath.TaskMining.Uploader.Core.Exceptions;

/// <summary>
/// A file or a blob path that the upload queue cannot handle, or an upload step that failed for good.
/// </summary>
public class UploadQueueException : Exception
{
    public UploadQueueException(string message) : base(message)
    {
    }

    public UploadQueueException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
