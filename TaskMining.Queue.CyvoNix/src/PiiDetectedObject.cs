/*
 * Adds the predictor's verdict to an OCR box: the entity type is written to JSON, while IsPii
 * stays in memory to pick boxes to hash and mask.
 */
using Newtonsoft.Json;

namespace TaskMining.Queue.CyvoNix
{
    public class PiiDetectedObject : DetectedObject
    {
        public PiiDetectedObject()
        {
        }

        public PiiDetectedObject(DetectedObject copy) : base(copy)
        {
        }

        [JsonProperty("piiEntityType")]
        public string EntityType { get; set; }

        [JsonIgnore]
        public bool IsPii { get; set; }
    }
}
