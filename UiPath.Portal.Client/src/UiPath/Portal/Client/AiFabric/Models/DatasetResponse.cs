/*
 * Response envelope whose data is a single dataset.
 */
namespace UiPath.Portal.Client.AiFabric.Models
{
    public class DatasetResponse : AifResponse<Dataset>
    {
    }
}
