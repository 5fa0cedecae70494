/*
 * Maps JSON keys to properties through Newtonsoft.Json; the access_token key goes to ApiToken, and
 * refresh_token, appName and proxy go to the properties of matching meaning.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace UiPath.ProcessDiscovery.Queue
{
    [ExcludeFromCodeCoverage]
    public class AccessData
    {
        [JsonProperty(PropertyName = "appName")]
        public string AppName { get; set; }
        [JsonProperty(PropertyName = "access_token")]
        public string ApiToken { get; set; }
        [JsonProperty(PropertyName = "refresh_token")]
        public string RefreshToken { get; set; }
        [JsonProperty(PropertyName = "proxy")]
        public Proxy Proxy { get; set; }
    }
}
