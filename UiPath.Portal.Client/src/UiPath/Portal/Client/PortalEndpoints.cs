/*
 * Holds the portal base URI, forced to end with a slash.
 */
using TaskMining.StudyUploader.Core.Extensions;

namespace UiPath.Portal.Client
{
    public class PortalEndpoints
    {
        public PortalEndpoints(string baseUri)
        {
            BaseUri = baseUri.EnsureEndsWith("/");
        }

        public string BaseUri { get; }
    }
}
