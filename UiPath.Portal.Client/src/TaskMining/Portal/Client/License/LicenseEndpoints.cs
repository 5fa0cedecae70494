/*
 * Holds the License service base URI, appending a trailing slash when it lacks one.
 */
namespace TaskMining.Portal.Client.License
{
    using global::TaskMining.StudyUploader.Core.Extensions;

    public class LicenseEndpoints
    {
        public LicenseEndpoints(string baseUri)
        {
            this.BaseUri = baseUri.EnsureEndsWith("/");
        }

        public string BaseUri { get; }
    }
}
