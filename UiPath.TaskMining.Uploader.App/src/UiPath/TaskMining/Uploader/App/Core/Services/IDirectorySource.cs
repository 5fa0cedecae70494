using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.TaskMining.Uploader.App.Core.Services
{
    /// <summary>
    /// The files of a folder of captured data, fetched one by one; enumerating gives the fetched ones, then fetches on.
    /// </summary>
    public interface IDirectorySource : IAsyncEnumerable<string>
    {
        string Path { get; }

        IReadOnlyList<string> FetchedFiles { get; }

        /// <summary>
        /// Bytes of the fetched files.
        /// </summary>
        long TotalSize { get; }

        /// <summary>
        /// Forgets the fetched files and starts the folder over.
        /// </summary>
        Task ResetAsync();

        /// <summary>
        /// The next file, or null at the end.
        /// </summary>
        Task<string> FetchNextFileAsync(CancellationToken cancellationToken);
    }
}
