/*
 * Holds the automation hub base URI, normalized to end with a slash.
 */
using TaskMining.StudyUploader.Core.Extensions;

namespace TaskMining.Portal.Client.AutomationHub
{
    public class AutomationHubEndpoints
    {
        public AutomationHubEndpoints(string baseUri)
        {
            BaseUri = baseUri.EnsureEndsWith("/");
        }

        public string BaseUri { get; }
    }
}
