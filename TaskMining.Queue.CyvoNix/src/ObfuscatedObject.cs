/*
 * Adds hashing output to a PII result; PiiProcessor sets IsHashed and FormatSafeHashing only when
 * it has replaced Text with a hash.
 */
using Newtonsoft.Json;

namespace TaskMining.Queue.CyvoNix
{
    public class ObfuscatedObject : PiiDetectedObject
    {
        public ObfuscatedObject()
        {
        }

        public ObfuscatedObject(DetectedObject copy) : base(copy)
        {
        }

        [JsonProperty("formatSafeHashing")]
        public string FormatSafeHashing { get; set; }

        [JsonProperty("isHashed")]
        public bool IsHashed { get; set; }
    }
}
