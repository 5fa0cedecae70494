using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace UiPath.ProcessDiscovery.Queue.Communication.MessageProcessor
{
    [ExcludeFromCodeCoverage]
    public class QueueMessage
    {
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public QueueMethod Method { get; set; }
        public Dictionary<string, string>? Args { get; set; }
    }
}
