/*
 * The base class for all queue exceptions. Each one carries a QueueErrorCode next to its message,
 * and each subclass decides how that code is set.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace UiPath.ProcessDiscovery.Queue.Exceptions
{
    [ExcludeFromCodeCoverage]
    public abstract class QueueExceptionBase : Exception
    {
        protected QueueExceptionBase(string message) : base(message)
        {
        }

        protected QueueExceptionBase(string message, Exception innerException) : base(message, innerException)
        {
        }

        public abstract QueueErrorCode ErrorCode { get; }
    }
}
