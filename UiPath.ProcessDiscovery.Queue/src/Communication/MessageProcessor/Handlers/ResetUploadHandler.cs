/*
 * Restarts screenshot uploading when a RestartUpload message arrives. Handle ignores its argument
 * and runs a fixed sequence. It stops the item provider and suspends both controllers so nothing
 * is in flight. It then resets the item queues and clears the record of already transported
 * screenshots, so those get uploaded again. Finally it resumes the controllers and starts the
 * providers in the reverse of the stopping order. The steps run synchronously on the caller's
 * thread, which PipesMessageProcessor already moves off the pipe reader.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using TaskMining.Queue.Core;
using UiPath.ProcessDiscovery.Queue.Helpers;
using UiPath.ProcessDiscovery.Queue.Settings;
using UiPath.ProcessDiscovery.Queue.Storage;

namespace UiPath.ProcessDiscovery.Queue.Communication.MessageProcessor.Handlers
{
    public class ResetUploadHandler : IQueueMessageHandler
    {
        private readonly IQueueStorageProvider _storageProvider;
        private readonly IProcessingController _processingController;
        private readonly ITransportingController _transportingController;
        private readonly IQueueItemProvider _queueItemProvider;
        private readonly IQueueItemsProvider _queueItemsProvider;
        private readonly ILogger<ResetUploadHandler> _logger;

        public ResetUploadHandler(IQueueStorageProvider queueStorageProvider, IProcessingController processingController, ITransportingController transportingController, IQueueItemProvider queueItemProvider, IQueueItemsProvider queueItemsProvider, ILogger<ResetUploadHandler> logger) 
        {
            _storageProvider = queueStorageProvider;
            _processingController = processingController;
            _transportingController = transportingController;
            _queueItemProvider = queueItemProvider;
            _queueItemsProvider = queueItemsProvider;
            _logger = logger;
        }

        public QueueMethod Method => QueueMethod.RestartUpload;

        /// <summary>
        /// The args parameter is not read; the handler does the same work whatever the message
        /// carries.
        /// </summary>
        public void Handle(object args)
        {
            _logger.LogInformation($"Resetting upload...");

            // Stopping the single-item provider first means no new item is handed to the
            // controllers while they are being suspended.
            _queueItemProvider.Stop();

            _processingController.Suspend();
            _transportingController.Suspend();

            // after the suspends: an item they cancel goes back to the queues, and Start restores it once more
            _queueItemsProvider.Reset();

            // The returned count is the number of transported-screenshot records removed, logged
            // as the number that will be uploaded again.
            var removedScreenshotsCount = _storageProvider.ClearTransportedScreenshots();

            _logger.LogInformation($"{removedScreenshotsCount} screenshots will be reuploaded");


            // Controllers resume before the providers start, so the first items produced after the
            // reset find them running.
            _processingController.Resume();
            _transportingController.Resume();

            _queueItemProvider.Start();
            _queueItemsProvider.Start();

            _logger.LogInformation($"Reset upload done");
        }
    }
}
