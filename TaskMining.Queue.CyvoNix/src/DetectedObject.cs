/*
 * Holds one OCR box read from the OCR JSON: its pixel rectangle, recognised text and extra fields,
 * and lets derived types start from a full copy of another box.
 */
using Newtonsoft.Json;

namespace TaskMining.Queue.CyvoNix
{
    public class DetectedObject
    {
        public DetectedObject()
        {
        }

        /// <summary>
        /// Copies all ten properties, so PiiProcessor can later replace Text on the copy without
        /// changing the deserialized original.
        /// </summary>
        public DetectedObject(DetectedObject copy)
        {
            X = copy.X;
            Y = copy.Y;
            Width = copy.Width;
            Height = copy.Height;
            Score = copy.Score;
            Flag = copy.Flag;
            Label = copy.Label;
            Text = copy.Text;
            BoxType = copy.BoxType;
            IsRuntime = copy.IsRuntime;
        }

        [JsonProperty("x")]
        public int X { get; set; }

        [JsonProperty("y")]
        public int Y { get; set; }

        [JsonProperty("w")]
        public int Width { get; set; }

        [JsonProperty("h")]
        public int Height { get; set; }

        /// <summary>
        /// Properties without JsonProperty are matched by name when read, and PiiProcessor writes
        /// them camel-cased.
        /// </summary>
        public float Score { get; set; }

        public string Flag { get; set; }

        public string Label { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        public int BoxType { get; set; }

        public bool IsRuntime { get; set; }
    }
}
