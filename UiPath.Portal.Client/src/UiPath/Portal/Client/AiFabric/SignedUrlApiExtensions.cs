/*
 * Convenience wrappers that build a signed URL request for one blob path in a dataset and pass it
 * to the signed URL resource. The single variants use the one-path request and return one signed
 * URL. The other two wrap the path in a one-element list and go through the batch call, which
 * returns an array. Put requests are for uploading and Get requests for downloading.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.Portal.Client.AiFabric.Models;

namespace UiPath.Portal.Client.AiFabric
{
    public static class SignedUrlApiExtensions
    {
        public static Task<SignedUrlResponse> GetSingleSignedUrlForUploadAsync(
            this ISignedUrlApiResource signedUrlApi,
            string blobPath,
            Dataset dataset)
        {
            // The blob path stays relative here; it is resolved against the dataset root only when
            // the resource reads ResolvedBlobPath while building the call.
            var request = new SignedUrlRequest
            {
                Dataset = dataset,
                BlobPath = blobPath,
                Method = SignedUrlMethod.Put
            };

            return signedUrlApi.GetSignedUrlAsync(request);
        }

        public static Task<SignedUrlResponse> GetSingleSignedUrlForDownloadAsync(
            this ISignedUrlApiResource signedUrlApi,
            string blobPath,
            Dataset dataset)
        {
            var request = new SignedUrlRequest
            {
                Dataset = dataset,
                BlobPath = blobPath,
                Method = SignedUrlMethod.Get
            };

            return signedUrlApi.GetSignedUrlAsync(request);
        }

        public static Task<BatchSignedUrlResponse> GetSignedUrlForUploadAsync(
            this ISignedUrlApiResource signedUrlApi,
            string blobPath,
            Dataset dataset)
        {
            // The path is wrapped in a one-element list so the batch endpoint can take it.
            var blobPaths = new List<string> { blobPath };

            var request = new BatchSignedUrlRequest
            {
                Dataset = dataset,
                BlobPaths = blobPaths,
                Method = SignedUrlMethod.Put
            };

            return signedUrlApi.GetSignedUrlBatchAsync(request);
        }

        public static Task<BatchSignedUrlResponse> GetSignedUrlForDownloadAsync(
            this ISignedUrlApiResource signedUrlApi,
            string blobPath,
            Dataset dataset)
        {
            var blobPaths = new List<string> { blobPath };

            var request = new BatchSignedUrlRequest
            {
                Dataset = dataset,
                BlobPaths = blobPaths,
                Method = SignedUrlMethod.Get
            };

            return signedUrlApi.GetSignedUrlBatchAsync(request);
        }
    }
}
