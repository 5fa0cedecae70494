/*
 * Reportable form of a QueueAlert with its code, the extra details and a creation timestamp.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using UiPath.ProcessDiscovery.Queue.Exceptions;
using UiPath.ProcessDiscovery.Queue.Helpers;

namespace UiPath.ProcessDiscovery.Queue.Communication.Status.Models
{
    [ExcludeFromCodeCoverage]
    public class QueueAlertStatus
    {
        public int Code => (int)CodeDescription;

        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public QueueAlertCode CodeDescription { get; set; }

        public IReadOnlyDictionary<string, object?> Extra { get; set; } = null!;
        public long Timestamp { get; } = QueueDateHelper.GetCurrentDateTimestamp();

        /// <summary>
        /// The alert's dictionary is assigned, not copied, so later WithExtra calls on the alert
        /// show up here; AlertMessage is not carried over.
        /// </summary>
        public static QueueAlertStatus FromQueueAlert(QueueAlert queueAlert)
        {
            return new QueueAlertStatus
            {
                CodeDescription = queueAlert.CodeDescription,
                Extra = queueAlert.Extra
            };
        }
    }
}
