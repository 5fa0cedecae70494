/*
 * One word of the legacy OCR result, with its text, box, language and hashing fields.
 */
namespace TaskMining.Queue.Processors.Common.Models.Legacy
{
    public class Word
    {
        public string Text { get; set; }

        /// <summary>Left, top, right, bottom.</summary>
        public int[] Coordinates { get; set; }

        public string Language { get; set; }

        public bool IsHashed { get; set; }

        public string FormatSafeHashing { get; set; }
    }
}
