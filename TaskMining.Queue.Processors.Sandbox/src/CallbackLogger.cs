/*
 * A logger for the sandbox that builds each message here and sends it to the host through the IPC
 * callback, without waiting for the host to answer.
 */
using System;
using Microsoft.Extensions.Logging;
using TaskMining.Queue.Processors.Sandboxing.Core.Ipc;

namespace TaskMining.Queue.Processors.Sandbox
{
    /// <summary>The sandboxed processor's logger: each line goes to the host's log through its callback.</summary>
    internal class CallbackLogger : ILogger
    {
        private readonly IProcessorSandboxEndpointsCallbacks _callbacks;

        public CallbackLogger(IProcessorSandboxEndpointsCallbacks callbacks)
        {
            _callbacks = callbacks;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // The returned task is discarded, so a slow or failed host call neither blocks nor
            // breaks the caller that is logging.
            _ = _callbacks.LoggerLog(formatter(state, exception), logLevel, eventId, exception);
        }

        /// <summary>
        /// Every level except None counts as enabled; filtering is left to the receiving side.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        /// <summary>
        /// Scopes are not supported; null means there is no scope to dispose.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) => null;
    }
}
