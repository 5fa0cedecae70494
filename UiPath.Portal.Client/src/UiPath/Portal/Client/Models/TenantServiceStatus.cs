/*
 * The JsonConverter attribute makes Newtonsoft.Json read and write this enum through
 * TolerantEnumConverter.
 */
using Newtonsoft.Json;
using TaskMining.Portal.Client.Converters;

namespace UiPath.Portal.Client.Models
{
    [JsonConverter(typeof(TolerantEnumConverter))]
    public enum TenantServiceStatus
    {
        Enabled,
        Unknown,
        Disabled
    }
}
