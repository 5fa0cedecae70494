using System.Collections.Generic;

namespace UiPath.TaskMining.Uploader.Core.Services;

/// <summary>
/// The paths of the files to upload, handed in by the uploader's host.
/// </summary>
public interface IFilesSource : IAsyncEnumerable<string>
{
}
