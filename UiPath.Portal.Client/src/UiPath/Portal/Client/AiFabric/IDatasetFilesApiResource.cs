using System.Threading.Tasks;
using UiPath.Portal.Client.AiFabric.Models;

namespace UiPath.Portal.Client.AiFabric
{
    /// <summary>
    /// Listing is paged by pageSize, default 1000, and pageToken, default null. Upload and download
    /// take a SignedUrl, not a dataset, and move whole files as byte arrays. A file is therefore
    /// held fully in memory.
    /// </summary>
    public interface IDatasetFilesApiResource
    {
        /// <summary>
        /// Returns a task that will resolve into a <br/> <br/>
        /// <c>DatasetFilesResponse</c> <br/>
        /// containing a list of paths that the user can use to download the files that are in the {subPath}
        /// of the dataset {dataset} and has a page size of {pageSize}.
        /// </summary> 
        Task<DatasetFilesResponse> ListFilesAsync(Dataset dataset, string subPath = "", int pageSize = 1000, string pageToken = null);

        /// <summary>
        /// Returns a task that resolves after the <c>data</c> array is uploaded to the
        /// location that is returned in the signed url {url}. <br/>
        /// <see cref="ISignedUrlApiResource"/>
        /// </summary>
        Task UploadAsync(SignedUrl url, byte[] data);

        /// <summary>
        /// Returns a task that resolved into a byte array downloaded from the
        /// location that is returned in the signed url {url}. <br/>
        /// <see cref="ISignedUrlApiResource"/>
        /// </summary>
        Task<byte[]> DownloadAsync(SignedUrl url);
    }
}
