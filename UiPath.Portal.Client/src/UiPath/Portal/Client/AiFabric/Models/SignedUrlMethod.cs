/*
 * HTTP method a signed URL is for: Get 0, Put 1.
 */
namespace UiPath.Portal.Client.AiFabric.Models
{
    public enum SignedUrlMethod
    {
        Get = 0,
        Put = 1
    }
}
