/*
 * Holds proxy settings read from JSON: whether a proxy is used, its host and port, and credentials
 * for when authentication is enabled.
 */
using Newtonsoft.Json;

namespace UiPath.ProcessDiscovery.Queue
{
    public class Proxy
    {
        [JsonProperty("isEnabled")]
        public bool       IsEnabled     { get; set; }
        [JsonProperty("host")]
        public string   Host          { get; set; }
        [JsonProperty("port")]
        public int        Port          { get; set; }
        [JsonProperty("authIsEnabled")]
        public bool     AuthIsEnabled { get; set; }
        [JsonProperty("username")]
        public string   Username      { get; set; }
        public string Password      { get; set; }
    }
}
