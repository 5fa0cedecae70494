using System.Drawing;

namespace UiPath.WebAppDotNetHook
{
    /// <summary>
    /// Screen position of a browser: its top-most window's corner, the offset of the rendered page
    /// inside that window and the page's size.
    /// </summary>
    internal class BrowserPositionData
    {
        private readonly int _width;
        private readonly int _height;

        public BrowserPositionData(int topmostWindowLeft, int topmostWindowTop, int renderOffsetX, int renderOffsetY, int width, int height)
        {
            TopmostWindowLeft = topmostWindowLeft;
            TopmostWindowTop = topmostWindowTop;
            RenderOffsetX = renderOffsetX;
            RenderOffsetY = renderOffsetY;
            _width = width;
            _height = height;
        }

        public int TopmostWindowLeft { get; }
        public int TopmostWindowTop { get; }
        public int RenderOffsetX { get; }
        public int RenderOffsetY { get; }

        /// <summary>
        /// Screen rectangle of the rendered page.
        /// </summary>
        public Rectangle GetRenderRect()
        {
            return new Rectangle(TopmostWindowLeft + RenderOffsetX, TopmostWindowTop + RenderOffsetY, _width, _height);
        }
    }
}
