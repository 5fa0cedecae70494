/*
 * Envelope for each status sent over the pipe: an id, event code, payload and timestamp string.
 */
using System.Diagnostics.CodeAnalysis;

namespace UiPath.ProcessDiscovery.Queue.Communication.Status.Models
{
    [ExcludeFromCodeCoverage]
    public class QueueStatusMessage
    {
        public string? Id { get; set; }
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)] // a QueueMessage has none
        public QueueStatusCode EventName { get; set; }
        public object? Data { get; set; }
        public string? Timestamp { get; set; }
    }
}
