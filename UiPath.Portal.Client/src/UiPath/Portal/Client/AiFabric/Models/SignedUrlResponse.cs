/*
 * Response envelope whose data is a single signed URL.
 */
namespace UiPath.Portal.Client.AiFabric.Models
{
    public class SignedUrlResponse : AifResponse<SignedUrl>
    {
    }
}
