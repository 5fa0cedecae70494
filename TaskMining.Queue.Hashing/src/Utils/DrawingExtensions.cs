using System;
using System.Drawing;

namespace TaskMining.Queue.Hashing.Utils
{
    public static class DrawingExtensions
    {
        private const char DefaultCharSeparator = ';';

        public static string ToLtrbFormattedString(this Rectangle rectangle)
        {
            return $"{rectangle.X};{rectangle.Y};{rectangle.Right};{rectangle.Bottom}";
        }

        public static string ToXywhFormattedString(this Rectangle rectangle)
        {
            return $"{rectangle.X};{rectangle.Y};{rectangle.Width};{rectangle.Height}";
        }

        public static bool TryParsePoint(string source, out Point point)
        {
            return TryParsePoint(source, DefaultCharSeparator, out point);
        }

        public static bool TryParsePoint(string source, char separator, out Point point)
        {
            point = Point.Empty;
            if (source == null) return false;

            var coords = source.Split(new[] { separator }, StringSplitOptions.None);
            if (coords.Length != 2) return false;

            var success = int.TryParse(coords[0], out var x)
                & int.TryParse(coords[1], out var y);

            if (success)
            {
                point = new Point(x, y);
            }

            return success;
        }

        public static bool TryParseRectangle(string source, out Rectangle rectangle)
        {
            return TryParseRectangle(source, ',', out rectangle);
        }

        public static bool TryParseRectangle(string source, char separator, out Rectangle rectangle)
        {
            rectangle = Rectangle.Empty;
            if (source == null) return false;

            var coords = source.Split(new[] { separator }, StringSplitOptions.None);
            if (coords.Length != 4) return false;

            var success = int.TryParse(coords[0], out var left)
                & int.TryParse(coords[1], out var top)
                & int.TryParse(coords[2], out var width)
                & int.TryParse(coords[3], out var height);

            if (success)
            {
                rectangle = new Rectangle(left, top, width, height);
            }

            return success;
        }

        public static bool TryParseRectangle(string source, string separator, out Rectangle rectangle)
        {
            rectangle = Rectangle.Empty;
            if (source == null) return false;

            var coords = source.Split(new[] { separator }, StringSplitOptions.None);
            if (coords.Length != 4) return false;

            var success = int.TryParse(coords[0], out var left)
                & int.TryParse(coords[1], out var top)
                & int.TryParse(coords[2], out var width)
                & int.TryParse(coords[3], out var height);

            if (success)
            {
                rectangle = new Rectangle(left, top, width, height);
            }

            return success;
        }
    }
}
