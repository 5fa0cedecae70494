/*
 * Holds the task mining base URI, passed through EnsureEndsWith("/") so that relative resource
 * paths can be appended directly after it.
 */
using static TaskMining.StudyUploader.Core.Extensions.StringExtensions;

namespace UiPath.Portal.Client.TaskMining
{
    public class TaskMiningEndpoints
    {
        public TaskMiningEndpoints(string baseUri)
        {
            this.BaseUri = baseUri.EnsureEndsWith("/");
        }

        public string BaseUri { get; set; }
    }
}
