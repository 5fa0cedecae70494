/*
 * Declares the calls going the other way: a generic service call answered with an untyped object,
 * and forwarding of one log entry with its level, event id and exception.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TaskMining.Queue.Processors.Sandboxing.Core.RemoteMessages;

namespace TaskMining.Queue.Processors.Sandboxing.Core.Ipc
{
    public interface IProcessorSandboxEndpointsCallbacks
    {
        Task<object> ServiceCall(ServiceCallMessage serviceCall);

        Task LoggerLog(string message, LogLevel logLevel, EventId eventId, Exception exception);
    }
}
