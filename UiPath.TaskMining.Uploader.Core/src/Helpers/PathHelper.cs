using System;

namespace UiPath.TaskMining.Uploader.Core.Helpers
{
    public static class PathHelper
    {
        /// <summary>
        /// Same extension, any case (with or without the leading dot on both).
        /// </summary>
        public static bool ExtensionsEquals(string extension, string other) =>
            string.Equals(extension, other, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Same file name, any case.
        /// </summary>
        public static bool FilenamesEquals(string filename, string other) =>
            string.Equals(filename, other, StringComparison.OrdinalIgnoreCase);
    }
}
