using System.Threading.Tasks;

namespace UiPath.TaskMining.Uploader.App.Core.Services
{
    /// <summary>
    /// Checks are asynchronous so an implementation can bound a slow path lookup. FileSystemService
    /// answers false after five seconds.
    /// </summary>
    public interface IFileSystemService
    {
        Task<bool> DirectoryExists(string path);

        Task<IDirectorySource> ResolveDirectory(string path);
    }
}
