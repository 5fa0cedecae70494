/*
 * Base for signed URL requests; relative blob paths resolve under the dataset root, so a.txt
 * becomes projectId/datasetId/a.txt, and Dataset must be set before a path is resolved.
 */
namespace UiPath.Portal.Client.AiFabric.Models
{
    public abstract class SignedUrlRequestBase
    {
        public Dataset Dataset { get; set; }

        public SignedUrlMethod Method { get; set; }

        protected string DatasetRootPath => $"{this.Dataset.ProjectId}/{this.Dataset.Id}";

        protected string ResolveDatasetPath(string blobRelativePath)
        {
            return $"{this.DatasetRootPath}/{blobRelativePath}";
        }
    }
}
