using Newtonsoft.Json;
using TaskMining.Queue.Hashing.Utils;
using System.Drawing;

namespace TaskMining.Queue.Hashing.Models.Output.Version1
{
    public class OutputDataPositionedItem
    {
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Text { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsHashed { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Coordinates
        {
            get => $"{Rectangle.X},{Rectangle.Y},{Rectangle.Width},{Rectangle.Height}";
            set
            {
                DrawingExtensions.TryParseRectangle(value, out var rect);
                Rectangle = rect;
            }
        }

        [JsonIgnore]
        public Rectangle Rectangle { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int EstimatedFontSize { get; set; }
    }
}
