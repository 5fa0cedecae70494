/*
 * Response envelope whose data is a token-paged list of dataset files.
 */
using Newtonsoft.Json;

namespace UiPath.Portal.Client.AiFabric.Models
{
    public class DatasetFilesResponse : AifResponse<IteratedCollection<DatasetFile>>
    {
    }
}
