using System.Threading.Tasks;
using UiPath.Portal.Client.AiFabric.Models;

namespace UiPath.Portal.Client.AiFabric
{
    /// <summary>
    /// Returned URLs are what IDatasetFilesApiResource.UploadAsync and DownloadAsync expect.
    /// </summary>
    public interface ISignedUrlApiResource
    {
        /// <summary>
        /// Returns a task that will resolve into a signed URL that can be used by a client to download/upload files.
        /// </summary>
        Task<SignedUrlResponse> GetSignedUrlAsync(SignedUrlRequest request);
        Task<BatchSignedUrlResponse> GetSignedUrlBatchAsync(BatchSignedUrlRequest request);
    }
}
