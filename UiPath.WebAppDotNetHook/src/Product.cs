/*
 * Derives the product version string used to tag injected scripts from an embedded version
 * resource and caches it after the first successful read.
 */
using System;
using System.Text.RegularExpressions;

namespace UiPath.WebAppDotNetHook
{
    class Product
    {
        static string _version;
        // the version resource holds the plain dotted version, or the version header's define ("21, 10, 30, 58966")
        static readonly Regex VersionPattern = new Regex("#define VAL_PRODUCT_VERSION \"(?<version>.*)\"|^(?<version>[0-9.]+)$", RegexOptions.Compiled);
        /// <summary>
        /// A null result is not cached, so a failed parse is tried again on the next access.
        /// </summary>
        public static string Version { get
            {
                if (_version == null)
                {
                    _version = GetProductVersionString();
                }
                return _version;
            } }

        static string GetProductVersionString()
        {
            var count = 0;
            var versionSrc = Resources.VersionInfo.Version;
            Match m = VersionPattern.Match(versionSrc);
            foreach (Match mt in VersionPattern.Matches(versionSrc))
            {
                count += 1;
            }
            // Exactly one match is required; a resource with no match or several matches yields
            // null.
            if (count != 1)
            {
                return null;
            }

            if (m.Groups.Count != 2)
            {
                return null;
            }

            // Separators become underscores: "21, 10, 30, 58966" gives 21_10_30_58966, and "1.2.3"
            // gives 1_2_3.
            return m.Groups[1].Value.Replace(", ", "_").Replace(".", "_");
        }
    }
}
