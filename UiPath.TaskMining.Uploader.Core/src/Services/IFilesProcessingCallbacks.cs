using System.Threading.Tasks;

namespace UiPath.TaskMining.Uploader.Core.Services;

public interface IFilesProcessingCallbacks
{
    /// <summary>
    /// False skips the file (e.g. it is already in the dataset).
    /// </summary>
    Task<bool> CheckFileShouldBeUploaded(string filePath);
}
