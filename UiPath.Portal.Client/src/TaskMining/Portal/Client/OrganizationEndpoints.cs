/*
 * Holds the Organization service base URI, appending a trailing slash when it lacks one.
 */
namespace TaskMining.Portal.Client
{
    using global::TaskMining.StudyUploader.Core.Extensions;

    public class OrganizationEndpoints
    {
        public OrganizationEndpoints(string baseUri)
        {
            this.BaseUri = baseUri.EnsureEndsWith("/");
        }

        public string BaseUri { get; }
    }
}
