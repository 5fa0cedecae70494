/*
 * Dispatches a deserialized QueueMessage from the pipe to the handler registered for its method.
 * Messages that are null or have no handler are dropped without a log entry. The matched handler
 * runs on a thread-pool task and Process returns at once, so handlers for consecutive messages may
 * overlap and finish in any order. A handler exception is logged with the method name and goes no
 * further.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using UiPath.ProcessDiscovery.Queue.Communication.MessageProcessor.Handlers.Provider;

namespace UiPath.ProcessDiscovery.Queue.Communication.MessageProcessor
{
    [ExcludeFromCodeCoverage]
    public class PipesMessageProcessor : IPipesMessageProcessor
    {
        private readonly IQueueMessageHandlersProvider _queueMessageHandlersProvider;
        private readonly ILogger<PipesMessageProcessor> _logger;

        public PipesMessageProcessor(IQueueMessageHandlersProvider queueMessageHandlersProvider, ILogger<PipesMessageProcessor> logger)
        {
            _queueMessageHandlersProvider = queueMessageHandlersProvider;
            _logger = logger;
        }

        public void Process(QueueMessage message)
        {
            // Method is a non-nullable enum, so message?.Method is null only when message itself
            // is null.
            if (message?.Method == null)
            {
                return;
            }

            // A null result means no handler is registered for this method, and the message is
            // ignored.
            var handler = _queueMessageHandlersProvider.GetHandler(message.Method);
            if (handler == null)
            {
                return;
            }

            //async handling to avoid blocking message read from being read from fifo in the meantime
            Task.Run(() =>
            {
                try
                {
                    // The whole QueueMessage is passed as the handler argument, not just its Args
                    // dictionary.
                    handler.Handle(message);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, $"Failed to process message, {message.Method}");
                }
            });
        }
    }
}
