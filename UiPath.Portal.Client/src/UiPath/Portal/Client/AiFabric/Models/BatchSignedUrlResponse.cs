/*
 * Response envelope whose data is an array of signed URLs.
 */
namespace UiPath.Portal.Client.AiFabric.Models
{
    public class BatchSignedUrlResponse : AifResponse<SignedUrl[]>
    {
    }
}
