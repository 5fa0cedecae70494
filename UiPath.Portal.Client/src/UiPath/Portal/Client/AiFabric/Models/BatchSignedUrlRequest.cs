/*
 * Requests signed URLs for several blobs at once; each relative path is resolved under the dataset
 * root, and a null list yields an empty array.
 */
using System.Collections.Generic;
using System.Linq;

namespace UiPath.Portal.Client.AiFabric.Models
{
    public class BatchSignedUrlRequest : SignedUrlRequestBase
    {
        public IReadOnlyCollection<string> BlobPaths { get; set; }

        public string[] GetResolvedBlobPaths()
        {
            if (BlobPaths == null)
            {
                return new string[0];
            }

            return BlobPaths.Select(ResolveDatasetPath).ToArray();
        }
    }
}
