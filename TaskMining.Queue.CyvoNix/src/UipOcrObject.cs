/*
 * Wraps an OCR box as the predictor's input type, copying position, size and text into the base
 * fields.
 */
using pii_wrapper;

namespace TaskMining.Queue.CyvoNix
{
    internal class UipOcrObject : OcrObject
    {
        /// <summary>
        /// Lets each prediction be mapped back to the DetectedObject it came from.
        /// </summary>
        public DetectedObject Reference { get; }

        public UipOcrObject(DetectedObject reference)
        {
            Reference = reference;
            x = reference.X;
            y = reference.Y;
            w = reference.Width;
            h = reference.Height;
            text = reference.Text;
        }
    }
}
