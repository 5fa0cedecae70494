using System;
using System.Text.RegularExpressions;

namespace UiPath.WebAppDotNetHook
{
    class Product
    {
        static string _version;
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
            var r = new System.Text.RegularExpressions.Regex("#define VAL_PRODUCT_VERSION \"(.*)\"", RegexOptions.Compiled);
            Match m = r.Match(versionSrc);
            foreach (Match mt in r.Matches(versionSrc))
            {
                count += 1;
            }
            if (count != 1)
            {
                return null;
            }

            if (m.Groups.Count != 2)
            {
                return null;
            }

            var string_value = m.Groups[1].Value;
            return string_value.Replace(", ", "_");
        }
    }
}
