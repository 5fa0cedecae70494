/*
 * Debug switches: one static flag, and a script-tracing flag read from a current-user registry
 * value on each access.
 */
using Microsoft.Win32;

namespace UiPath.WebAppDotNetHook
{
    internal static class DebugVars
    {
        public static bool s_UseFullVersionScripts = false;

        /// <summary>
        /// Not cached, so every read queries the registry.
        /// </summary>
        public static bool s_EnableScriptTracing
        {
            get
            {
                return GetEnableScriptTracing();
            }
        }

        private static bool GetEnableScriptTracing()
        {
            try
            {
                object value = Registry.GetValue(
                    "HKEY_CURRENT_USER\\Software\\UiPath",
                    "WebExtensionTrace",
                    null);

                // Only an integer value greater than zero enables tracing; a missing value, any
                // other type or any exception gives false.
                if (value is int)
                {
                    return (int)value > 0;
                }
            }
            catch
            {
            }

            return false;
        }

    }
}
