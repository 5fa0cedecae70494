/*
 * Holds the discovery service base URI, normalized to end with a slash, e.g. "svc/discovery"
 * becomes "svc/discovery/"; a null value throws.
 */
namespace TaskMining.Portal.Client.Discovery
{
    using global::TaskMining.StudyUploader.Core.Extensions;
    
    public class DiscoveryEndpoints
    {
        public DiscoveryEndpoints(string baseUri)
        {
            this.BaseUri = baseUri.EnsureEndsWith("/");
        }

        public string BaseUri { get; }
    }
}
