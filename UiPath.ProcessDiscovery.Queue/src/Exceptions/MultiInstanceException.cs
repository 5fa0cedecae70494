/*
 * An exception whose error code is always AnotherInstanceDetected. The message, and the inner
 * exception if one is given, go to QueueExceptionBase unchanged.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using UiPath.ProcessDiscovery.Queue.Interfaces;

namespace UiPath.ProcessDiscovery.Queue.Exceptions
{
    [Serializable]
    [ExcludeFromCodeCoverage]
    public class MultiInstanceException : QueueExceptionBase
    {
        public override QueueErrorCode ErrorCode => QueueErrorCode.AnotherInstanceDetected;

        public MultiInstanceException(string message) : base(message)
        {
        }

        public MultiInstanceException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
