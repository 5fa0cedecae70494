/*
 * Response envelope whose data is one page of datasets.
 */
namespace UiPath.Portal.Client.AiFabric.Models
{
    public class DatasetCollectionResponse : AifResponse<EntityCollection<Dataset>>
    {
    }
}
