/*
 * Describes an alert by code, optional message and extra key-value details; FromMessage and the
 * fluent WithExtra build one, and QueueAlertStatus copies its code and extras for reporting.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using UiPath.ProcessDiscovery.Queue.Exceptions;

namespace UiPath.ProcessDiscovery.Queue.Communication.Status.Models
{
    [ExcludeFromCodeCoverage]
    public class QueueAlert
    {
        /// <summary>
        /// Serialized alongside CodeDescription, giving the enum's numeric value next to its name.
        /// </summary>
        public int Code => (int)CodeDescription;

        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public QueueAlertCode CodeDescription { get; set; }

        public string? AlertMessage { get; set; }

        public static QueueAlert FromMessage(string? alertMessage)
        {
            return FromMessage(QueueAlertCode.Unknown, alertMessage);
        }

        public static QueueAlert FromMessage(QueueAlertCode code, string? alertMessage)
        {
            return new QueueAlert
            {
                CodeDescription = code,
                AlertMessage = alertMessage
            };
        }

        /// <summary>
        /// Returns the same instance so calls can be chained; Dictionary.Add throws if the key was
        /// already added.
        /// </summary>
        public QueueAlert WithExtra(string key, object? value) 
        { 
            Extra.Add(key, value);
            return this;
        }

        public Dictionary<string, object?> Extra { get; set; } = new Dictionary<string, object?>();
    }
}
