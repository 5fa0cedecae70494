// Stand-in for the maker's native OCR wrapper (cv_ocr_wrapper.DetectedObject), which is not fetched: one recognised box.
namespace cv_ocr_wrapper
{
    public class DetectedObject
    {
        public int x;
        public int y;
        public int w;
        public int h;
        public float score;
        public string flag;
        public string label;
        public string text;
        public int boxType;
    }
}
