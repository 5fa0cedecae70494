/*
 * Holds the Identity base URI, with a trailing slash appended when missing; null input throws.
 */
namespace TaskMining.Portal.Client.Identity
{
    using global::TaskMining.StudyUploader.Core.Extensions;

    public class IdentityEndpoints
    {
        public IdentityEndpoints(string baseUri)
        {
            this.BaseUri = baseUri.EnsureEndsWith("/");
        }

        public string BaseUri { get; }
    }
}
