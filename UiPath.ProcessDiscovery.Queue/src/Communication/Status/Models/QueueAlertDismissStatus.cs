/*
 * Status sent when an alert is cleared: the alert code, as number and name, and the time the
 * status object was created.
 */
using System.Diagnostics.CodeAnalysis;

using UiPath.ProcessDiscovery.Queue.Exceptions;
using UiPath.ProcessDiscovery.Queue.Helpers;

namespace UiPath.ProcessDiscovery.Queue.Communication.Status.Models
{
    [ExcludeFromCodeCoverage]
    public class QueueAlertDismissStatus
    {
        public int Code => (int)CodeDescription;
        /// <summary>
        /// Get-only and set once at construction, so it records when the status was built, not when
        /// it is sent.
        /// </summary>
        public long Timestamp { get; } = QueueDateHelper.GetCurrentDateTimestamp();

        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public QueueAlertCode CodeDescription { get; set; }

        public static QueueAlertDismissStatus FromQueueAlertCode(QueueAlertCode queueAlertCode)
        {
            return new QueueAlertDismissStatus
            {
                CodeDescription = queueAlertCode
            };
        }
    }
}
