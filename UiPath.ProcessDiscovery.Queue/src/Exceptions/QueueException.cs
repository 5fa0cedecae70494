/*
 * A queue exception whose error code is chosen by the caller at construction rather than fixed by
 * the type. ProcessorsProvider, for example, builds one with FailedProcessorsInitialization.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace UiPath.ProcessDiscovery.Queue.Exceptions
{
    [ExcludeFromCodeCoverage]
    public class QueueException : QueueExceptionBase
    {
        public QueueException(QueueErrorCode errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public QueueException(QueueErrorCode errorCode, string message, Exception innerException) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public override QueueErrorCode ErrorCode { get; }
    }
}
