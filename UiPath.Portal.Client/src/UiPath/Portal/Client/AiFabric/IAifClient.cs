/*
 * Groups the project, dataset, dataset file and signed URL resources under one client.
 */
namespace UiPath.Portal.Client.AiFabric
{
    public interface IAifClient
    {
        IProjectApiResource Projects { get; }

        IDatasetApiResource Datasets { get; }

        IDatasetFilesApiResource DatasetFiles { get; }

        ISignedUrlApiResource SignedUrl { get;  }
    }
}
