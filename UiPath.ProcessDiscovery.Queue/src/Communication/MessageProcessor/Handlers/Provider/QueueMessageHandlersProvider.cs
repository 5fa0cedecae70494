/*
 * Maps each message method to the one handler that declares it, so a message can be dispatched by
 * a dictionary lookup; two handlers with the same Method make construction throw.
 */
using System.Collections.Generic;
using System.Linq;

namespace UiPath.ProcessDiscovery.Queue.Communication.MessageProcessor.Handlers.Provider
{
    public class QueueMessageHandlersProvider : IQueueMessageHandlersProvider 
    { 
        private readonly Dictionary<QueueMethod, IQueueMessageHandler> _handlersMap;

        public QueueMessageHandlersProvider(IEnumerable<IQueueMessageHandler> handlers)
        {
            // ToDictionary throws ArgumentException on a duplicate key, so the registered handlers
            // must all report different Method values.
            _handlersMap = handlers.ToDictionary(x => x.Method);
        }

        public IQueueMessageHandler GetHandler(QueueMethod method)
        {
            // Returns null for a method with no handler rather than throwing, and the caller
            // treats null as "ignore the message".
            return _handlersMap.TryGetValue(method, out var handler) ? handler : null;
        }
    }
}
