/*
 * Generic automation hub envelope holding a message, a status code and the typed data payload that
 * the resource methods unwrap.
 */
using Newtonsoft.Json;

namespace TaskMining.Portal.Client.AutomationHub.Models.Responses
{
    public class AhResponse<T>
    {
        /// <summary>
        /// Read through Data?.Message to build the exception text on failure.
        /// </summary>
        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }

        [JsonProperty(PropertyName = "statusCode")]
        public int StatusCode { get; set; }

        [JsonProperty(PropertyName = "data")]
        public T Data { get; set; }
    }
}
