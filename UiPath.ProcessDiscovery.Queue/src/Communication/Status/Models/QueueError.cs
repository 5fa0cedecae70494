/*
 * Error details for status reports: a code, as number and name, and a message, with optional
 * source, stack trace and inner-exception message. It is built from a message or an exception; the
 * optional fields are left out of the JSON when null. QueueInitStatus embeds it, and
 * QueueErrorStatus takes only its code.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using UiPath.ProcessDiscovery.Queue.Exceptions;

namespace UiPath.ProcessDiscovery.Queue.Communication.Status.Models
{
    [ExcludeFromCodeCoverage]
    public class QueueError
    {
        public int Code => (int)CodeDescription;

        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public QueueErrorCode CodeDescription { get; set; }
        public string ErrorMessage { get; set; } = null!;

        /// <summary>
        /// DefaultValueHandling.Ignore leaves this out of the JSON when it is null, as it is for
        /// errors built by FromMessage.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
        public string? ErrorSource { get; set; } = null!;

        [Newtonsoft.Json.JsonProperty(DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
        public string? StackTrace { get; set; } = null!;

        [Newtonsoft.Json.JsonProperty(DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
        public string? DetailedErrorMessage { get; set; } = null!;

        public static QueueError FromMessage(string errorMessage)
        {
            return FromMessage(QueueErrorCode.Unknown, errorMessage);
        }

        public static QueueError FromMessage(QueueErrorCode code, string errorMessage)
        {
            return new QueueError
            {
                CodeDescription = code,
                ErrorMessage = errorMessage
            };
        }

        /// <summary>
        /// Keeps the exception's own ErrorCode; the other overload always uses Unknown.
        /// </summary>
        public static QueueError FromException(QueueExceptionBase e)
        {
            return new QueueError
            {
                CodeDescription = e.ErrorCode,
                ErrorSource = e.Source,
                StackTrace = e.StackTrace,
                ErrorMessage = e.Message,
                DetailedErrorMessage = e.InnerException?.Message
            };
        }

        /// <summary>
        /// Overload resolution uses the static type, so a QueueExceptionBase held in an Exception
        /// variable lands here with code Unknown.
        /// </summary>
        public static QueueError FromException(Exception e)
        {
            return new QueueError
            {
                CodeDescription = QueueErrorCode.Unknown,
                ErrorSource = e.Source,
                StackTrace = e.StackTrace,
                ErrorMessage = e.Message,
                DetailedErrorMessage = e.InnerException?.Message
            };
        }
    }
}
