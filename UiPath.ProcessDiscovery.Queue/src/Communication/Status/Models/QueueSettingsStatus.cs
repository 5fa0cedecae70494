/*
 * Settings snapshot for reporting, with version and screenshot index; only settings-type reports
 * use it.
 */
using System.Diagnostics.CodeAnalysis;

using UiPath.ProcessDiscovery.Queue.Settings;

namespace UiPath.ProcessDiscovery.Queue.Communication.Status.Models
{
    [ExcludeFromCodeCoverage]
    public class QueueSettingsStatus
    {
        public string? QueueVersion { get; set; }
        public int ScreenshotIndex { get; set; }
        public IQueueSettings? Settings { get; set; }
    }
}
