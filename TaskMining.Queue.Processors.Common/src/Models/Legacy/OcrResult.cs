using System.Collections.Generic;

namespace TaskMining.Queue.Processors.Common.Models.Legacy
{
    /// <summary>The legacy OCR output: <c>{"Words":[…]}</c>.</summary>
    public class OcrResult
    {
        public List<Word> Words { get; set; } = new List<Word>();
    }
}
