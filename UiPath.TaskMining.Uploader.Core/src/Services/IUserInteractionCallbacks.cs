using System.Threading.Tasks;

namespace UiPath.TaskMining.Uploader.Core.Services;

public enum UserUploadRetryChoice
{
    None,
    Cancel,
    Retry
}

public interface IUserInteractionCallbacks
{
    /// <summary>
    /// Asked once too many files have failed: go on (and count failures anew) or stop.
    /// </summary>
    Task<UserUploadRetryChoice> AskForRetryUpload();
}
