/*
 * Result of queue setup: configured on success, or not configured with a QueueError that is
 * omitted from the JSON when null.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using UiPath.ProcessDiscovery.Queue.Exceptions;

namespace UiPath.ProcessDiscovery.Queue.Communication.Status.Models
{
    [ExcludeFromCodeCoverage]
    public class QueueInitStatus
    {
        public bool IsQueueConfigured { get; set; }

        [Newtonsoft.Json.JsonProperty(DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
        public QueueError? Error { get; set; } = null!;

        public static QueueInitStatus Success()
        {
            return new QueueInitStatus
            {
                IsQueueConfigured = true
            };
        }

        /// <summary>
        /// Checks the runtime type, so a QueueExceptionBase keeps its specific error code even when
        /// passed as a plain Exception; any other exception gets Unknown.
        /// </summary>
        public static QueueInitStatus Exception(Exception exception)
        {
            return Failed(exception is QueueExceptionBase queueException
                ? QueueError.FromException(queueException)
                : QueueError.FromException(exception));
        }

        public static QueueInitStatus Failed(QueueError error)
        {
            return new QueueInitStatus
            {
                IsQueueConfigured = false,
                Error = error
            };
        }
    }
}
