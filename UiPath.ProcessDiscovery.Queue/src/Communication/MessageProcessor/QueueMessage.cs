/*
 * Inbound command read from the pipe: the method to run and optional string arguments for its
 * handler.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace UiPath.ProcessDiscovery.Queue.Communication.MessageProcessor
{
    [ExcludeFromCodeCoverage]
    public class QueueMessage
    {
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)] // no Method: not a QueueMessage
        public QueueMethod Method { get; set; }
        /// <summary>
        /// Args may be absent in the JSON and then stays null.
        /// </summary>
        public Dictionary<string, string>? Args { get; set; }
    }
}
