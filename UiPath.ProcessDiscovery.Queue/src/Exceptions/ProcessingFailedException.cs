/*
 * An internal queue exception whose error code is always ProcessingFailed. Its constructors only
 * pass the message and any inner exception to the base.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace UiPath.ProcessDiscovery.Queue.Exceptions
{
    [Serializable]
    [ExcludeFromCodeCoverage]
    internal class ProcessingFailedException : QueueExceptionBase
    {
        public ProcessingFailedException(string message) : base(message)
        {
        }

        public ProcessingFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public override QueueErrorCode ErrorCode => QueueErrorCode.ProcessingFailed;
    }
}
