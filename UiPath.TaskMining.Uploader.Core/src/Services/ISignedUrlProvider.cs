using System.Threading.Tasks;
using UiPath.Portal.Client.AiFabric.Models;

namespace UiPath.TaskMining.Uploader.Core.Services;

/// <summary>
/// Gives the URL a blob of the dataset is uploaded to.
/// </summary>
public interface ISignedUrlProvider
{
    /// <param name="blobPath">The blob's path inside the dataset.</param>
    Task<SignedUrl> RequestSignedUrlAsync(string blobPath);
}
