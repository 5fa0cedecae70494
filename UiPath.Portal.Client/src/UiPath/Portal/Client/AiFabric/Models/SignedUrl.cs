/*
 * A signed URL together with its content type and signing method.
 */
namespace UiPath.Portal.Client.AiFabric.Models
{
    public class SignedUrl
    {
        public string ContentType { get; set; }

        public string SigningMethod { get; set; }

        public string Url { get; set; }
    }
}
