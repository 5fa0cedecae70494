/*
 * Holds string names for OCR engine modes; Legacy and Fallback share one value.
 */
namespace TaskMining.Queue.Ocr
{
    internal static class EngineModes
    {
        public const string Legacy = "OldVersionsSupport";
        public const string UiPathMl = "Edge";
        public const string Fallback = "OldVersionsSupport";
    }
}
