/*
 * Compact error report holding only the error code, as number and name, and the time the status
 * was created; message and stack details are not carried.
 */
using System.Diagnostics.CodeAnalysis;

using UiPath.ProcessDiscovery.Queue.Exceptions;
using UiPath.ProcessDiscovery.Queue.Helpers;

namespace UiPath.ProcessDiscovery.Queue.Communication.Status.Models
{
    [ExcludeFromCodeCoverage]
    public class QueueErrorStatus
    {
        public int Code => (int)CodeDescription;

        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public QueueErrorCode CodeDescription { get; set; }
        public long Timestamp { get; } = QueueDateHelper.GetCurrentDateTimestamp();

        /// <summary>
        /// Only CodeDescription is copied from the QueueError.
        /// </summary>
        public static QueueErrorStatus FromQueueError(QueueError queueError)
        {
            return new QueueErrorStatus
            {
                CodeDescription = queueError.CodeDescription
            };
        }
    }
}
