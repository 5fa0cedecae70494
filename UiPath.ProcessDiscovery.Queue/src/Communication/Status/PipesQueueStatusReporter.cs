/*
 * Sends queue status to the pipe client. Each report method wraps its status in a
 * QueueStatusMessage with a new GUID and an ISO UTC timestamp. It serializes the envelope, adds it
 * to the base Messages queue and sets MessagesWaiter, which wakes the writer loop started by the
 * inherited Initialize. Report calls return at once and delivery happens later on that loop;
 * nothing is sent until Initialize has run and a client connects. Settings reports are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using Newtonsoft.Json;
using UiPath.ProcessDiscovery.Queue.Communication.MessageProcessor;
using UiPath.ProcessDiscovery.Queue.Communication.Status.Models;
using Microsoft.Extensions.Logging;
using Nito.AsyncEx;

namespace UiPath.ProcessDiscovery.Queue.Communication.Status
{
    [ExcludeFromCodeCoverage]
    public class PipesQueueStatusReporter : PipeCommunicationBase<QueueStatusMessage>, IQueueStatusReporter
    {
        private NamedPipeServerStream _pipe;

        public ILogger<PipesQueueStatusReporter> Logger { get; }

        private readonly ConcurrentQueue<string> _messages = new ConcurrentQueue<string>();

        private readonly AsyncManualResetEvent _messagesWaiter = new AsyncManualResetEvent();

        private readonly AsyncLock _connectionCheckLock = new AsyncLock();

        public PipesQueueStatusReporter(IPipesMessageProcessor messageProcessor, ILogger<PipesQueueStatusReporter> logger) : base(messageProcessor, logger)
        { }

        /// <summary>
        /// Enqueue comes before Set, so the writer loop always finds the message when it wakes.
        /// </summary>
        private void Report(QueueStatusCode statusCode, object data)
        {
            var message = new QueueStatusMessage
            {
                Id = Guid.NewGuid().ToString(),
                EventName = statusCode,
                Data = data,
                Timestamp = DateTime.UtcNow.ToString("o")
            };

            Messages.Enqueue(JsonConvert.SerializeObject(message));
            MessagesWaiter.Set();
        }

        public void ReportError(QueueErrorStatus status)
        {
            this.Report(QueueStatusCode.Error, status);
        }

        public void ReportAlert(QueueAlertStatus status)
        {
            this.Report(QueueStatusCode.Alert, status);
        }

        public void ReportAlertDismiss(QueueAlertDismissStatus status)
        {
            this.Report(QueueStatusCode.AlertDismiss, status);
        }

        public void ReportInitialization(QueueInitStatus status)
        {
            this.Report(QueueStatusCode.Init, status);
        }

        public void ReportProgress(QueueProgressStatus status)
        {
            this.Report(QueueStatusCode.Progress, status);
        }

        /// <summary>
        /// Settings status is not sent over the pipe.
        /// </summary>
        public void ReportQueueSettingsStatus(QueueSettingsStatus status)
        {
            // Do nothing
        }
    }
}
