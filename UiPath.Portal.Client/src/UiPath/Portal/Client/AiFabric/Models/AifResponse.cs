/*
 * Generic envelope for service responses: a code and message read from respCode and respMsg, plus
 * the typed data.
 */
using Newtonsoft.Json;

namespace UiPath.Portal.Client.AiFabric.Models
{
    public class AifResponse<T>
    {
        [JsonProperty("respCode")]
        public int Code { get; set; }
        [JsonProperty("respMsg")]
        public string Message { get; set; }
        public T Data { get; set; }
    }
}
