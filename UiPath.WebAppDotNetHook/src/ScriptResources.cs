/*
 * Resolves script text by name for injection. A small set of names, kept in the codeGen_
 * constants, are generated in code by CodeGenScripts and checked first. Any other name is read
 * from an embedded resource set, full or minified depending on a debug flag at construction. The
 * generated scripts embed the product version, so the loaded check and the input setup agree on
 * the same versioned global.
 */
using System.Collections.Generic;
using System.Resources;

namespace UiPath.WebAppDotNetHook
{
    class ScriptResources
    {
        public const string VersionScriptName = "codeGen_version";
        public const string EnableTracingScriptName = "codeGen_shouldEnableTracing";
        public const string TestUtilityScriptsLoadedScriptName = "codeGen_testUtilityScriptsLoaded";
        public const string WrapInputsScriptName = "codeGen_wrapInputs";
        public const string InjectedTriggerScriptName = "codeGen_injectedScriptTrigger";
        public const string IsEmbeddedBrowserScriptName = "codeGen_isEmbeddedBrowser";

        private readonly ResourceManager _resourceManager;

        /// <summary>
        /// Built once per instance at creation, so the generated text, including the tracing choice
        /// and the version, reflects the values at that time.
        /// </summary>
        private Dictionary<string, string> _codeGenScripts = new Dictionary<string, string>()
        {
            { VersionScriptName                 , CodeGenScripts.GetVersionScript()                 },
            { EnableTracingScriptName           , CodeGenScripts.GetShouldEnableTracingScript()     },
            { TestUtilityScriptsLoadedScriptName, CodeGenScripts.GetTestUtilityScriptsLoaded()      },
            { WrapInputsScriptName              , CodeGenScripts.GetWrapInputs()                    },
            { InjectedTriggerScriptName         , CodeGenScripts.GetInjectedScriptTrigger()         },
            { IsEmbeddedBrowserScriptName       , CodeGenScripts.GetIsEmbeddedBrowserScript()       },
        };

        #region constructors

        public ScriptResources()
        {
            // The flag selects between the readable and the minified resource sets; both are
            // looked up by the same script names.
            if (DebugVars.s_UseFullVersionScripts)
            {
                _resourceManager = new ResourceManager(
                    "WebAppDotNetHook.Resources.Scripts.Scripts",
                    typeof(ScriptResources).Assembly);
            }
            else
            {
                _resourceManager = new ResourceManager(
                    "WebAppDotNetHook.Resources.Scripts.minified.ScriptsMinified",
                    typeof(ScriptResources).Assembly);
            }
        }
        #endregion

        #region overrides

        /// <summary>
        /// Generated scripts take precedence over resources with the same name. An unknown name
        /// falls through to ResourceManager.GetString, which returns null if no resource matches.
        /// </summary>
        public string GetString(string resourceKey)
        {
            if (_codeGenScripts.ContainsKey(resourceKey))
            {
                return _codeGenScripts[resourceKey];
            }

            return _resourceManager.GetString(resourceKey);
        }

        #endregion
    }

    static class CodeGenScripts
    {
        /// <summary>
        /// Defines GetVersion in the global context, returning Product.Version as a quoted string;
        /// a null version yields an empty string literal.
        /// </summary>
        public static string GetVersionScript()
        {
            var script = @"
WrapInGlobalContext(function() {
    var gcontext = this;
    gcontext.GetVersion = function() {
        return '" + Product.Version + @"';
    }
});
";

            return script;
        }

        public static string GetIsEmbeddedBrowserScript()
        {
            var script = @"
WrapInGlobalContext(function() {
    var gcontext = this;
    gcontext.IsEmbeddedBrowser = function() {
        return N_TRUE;
    }
});
";
            return script;
        }

        /// <summary>
        /// Sets the trace flag when the script runs, using DebugVars.s_EnableScriptTracing as it
        /// was when this text was generated.
        /// </summary>
        public static string GetShouldEnableTracingScript()
        {
            if (DebugVars.s_EnableScriptTracing)
            {
                return @"
(function() { GetGlobalContext().g_traceEnabled = N_TRUE; })()
";
            }
            else
            {
                return @"
(function() { GetGlobalContext().g_traceEnabled = N_FALSE; })()
";
            }
        }

        public static string GetTestUtilityScriptsLoaded()
        {
            // True when window has the property named by a fixed prefix plus
            // g_cefSharpScriptsVersion, which GetWrapInputs sets. A page loaded with a different
            // version therefore reads as not loaded.
            var script = @"(function() {return typeof window['g_uipath_cefSharp_' + g_cefSharpScriptsVersion] !== 'undefined';})()";
            return script;
        }

        public static string GetWrapInputs()
        {
            var wrapInputsScript = @"
g_cefSharpScriptsVersion='" + Product.Version + @"';
";
            return wrapInputsScript;
        }

        public static string GetInjectedScriptTrigger()
        {
            // This is a string.Format template: doubled braces are literal braces, and {0}
            // receives the inputs JSON. result is set only if InjectedFunction calls back before
            // returning; a later callback leaves it null.
            var result = @"
(function() {{result = null;
GetGlobalContext().InjectedFunction(GetGlobalContext(), {0}, null, function (r) {{ result = JSON.stringify(r); }});
return result;
}})();";
            return result;
        }
    }
}
