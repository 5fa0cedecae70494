// Stand-in for the maker's native PII model wrapper (pii_wrapper.OcrObject), which is not fetched: one OCR text and its box.
namespace pii_wrapper
{
    public class OcrObject
    {
        public int x;
        public int y;
        public int w;
        public int h;
        public string text;
    }
}
