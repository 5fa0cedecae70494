/*
 * Builds the JavaScript that a ScriptRequest needs and runs it in the browser. Handle gets window
 * position data when the request asks for it, merges it into the JSON inputs, and appends a
 * trigger that calls the injected function with those inputs. It also makes sure the shared
 * utility scripts are present before executing. Each payload goes through
 * AppendWrapSetupAndCleanup, which places the input setup, wrap and cleanup scripts around it
 * inside one self-invoking function. All script text comes from a single static ScriptResources,
 * and the wrap scripts are fetched once and cached.
 */
using System;
using System.Threading.Tasks;
using UiPath.ManagedDotNetHook;

namespace UiPath.WebAppDotNetHook
{
    static class IBrowserScriptExtensions
    {
        private static readonly string WrapScriptName        = "WrapCefSharp";
        private static readonly string WrapCleanupScriptName = "WrapCleanupCefSharp";

        /// <summary>
        /// Loaded on first use and cached for the process; a null from the resource lookup is
        /// simply fetched again next time.
        /// </summary>
        private static string WrapScript
        {
            get
            {
                if (_wrapScript == null)
                {
                    _wrapScript = _scriptsManager.GetString(WrapScriptName);
                }

                return _wrapScript;
            }
        }

        private static string WrapCleanupScript
        {
            get
            {
                if (_wrapCleanupScript == null)
                {
                    _wrapCleanupScript = _scriptsManager.GetString(WrapCleanupScriptName);
                }

                return _wrapCleanupScript;
            }
        }

        /// <summary>
        /// The steps run in a fixed order and stop at the first failure with their own result code:
        /// position data, script generation, utility setup, execution. The setup check runs on
        /// every call. scriptInputs.Timeout is passed only to the final execution, not to the setup
        /// scripts.
        /// </summary>
        public static async Task<RequestResultRaw> Handle(this IBrowser browser, ScriptRequest req, IScriptInputs scriptInputs)
        {
            // Position will be relative to the top corner of the browser's owner top-most window.
            BrowserPositionData positionData = null;
            if (req.NeedsPositionData)
            {
                positionData = GetBrowserPositionData(browser);
                if (positionData == null)
                {
                    Logger.DTError($"ScriptRequestHandler.Handle - could not get browser position data");
                    return Error(RequestResultCode.ScriptBrowserPositionDataFailed);
                }
            }


            // Create final script.
            string injectedScript = GenerateScriptToInject(req.InjectedScriptName, scriptInputs.InputJson, positionData);
            // Null here means the position data could not be merged into the inputs.
            if (injectedScript == null)
            {
                Logger.DTError("ProcessRawRequest failed - could not create final script to inject.");
                return Error(RequestResultCode.ScriptToExecuteIsInvalid);
            }


            // Setup necessary browser utility.
            if ((await browser.SetupUtilityScripts()) != RequestResultCode.Success)
            {
                Logger.DTError("ProcessRawRequest failed - utility scripts setup failed.");
                return Error(RequestResultCode.UtilityScriptsSetupFailed);
            }


            // Execute the script in browser context.
            return await browser.ExecuteScript(injectedScript, scriptInputs.Timeout);
        }

        /// <summary>
        /// Returns null if any of the framework position lookups fails. For example, a browser
        /// element at left 300, top 200 inside a topmost window at 100, 50 gives window origin
        /// (100, 50) and render offset (200, 150), plus the element's width and height.
        /// </summary>
        public static BrowserPositionData GetBrowserPositionData(this IBrowser browser)
        {
            var frameworkTools = FrameworkToolsFactory.CreateTools(browser.BrowserWindow);
            if (frameworkTools == null)
            {
                Logger.DTError("GetBrowserPositionData failed - no position getter.");
                return null;
            }


            var windowRect = frameworkTools.GetElementPosition(browser.VisualElement);
            if (windowRect == null)
            {
                Logger.DTError("GetBrowserPositionData failed - could not get embedded browser position.");
                return null;
            }
            var windowPos = windowRect.Value;


            var topmostWindowRect = frameworkTools.GetTopmostWindowPosition(browser.VisualElement);
            if (topmostWindowRect == null)
            {
                Logger.DTError("GetBrowserPositionData failed - could not get topmost window position.");
                return null;
            }
            var topmostWindowPos = topmostWindowRect.Value;


            // The int casts truncate fractional coordinates before the offsets are taken.
            var topmostWindowLeft = (int)topmostWindowPos.Left;
            var topmostWindowTop = (int)topmostWindowPos.Top;

            var offsetX = (int)windowPos.Left - topmostWindowLeft;
            var offsetY = (int)windowPos.Top - topmostWindowTop;
          
            return new BrowserPositionData(topmostWindowLeft, topmostWindowTop, offsetX, offsetY, (int)windowPos.Width, (int)windowPos.Height);
        }

        /// <summary>
        /// The trigger receives the original inputJson unless position data is given; in that case
        /// it receives the merged JSON.
        /// </summary>
        private static string GenerateScriptToInject(string scriptName, string inputJson, BrowserPositionData browserPosition)
        {                  
            // Add browser position data to the inputJson dictionary.
            var finalInputJson = "";
            if (browserPosition != null)
            {
                finalInputJson = AddBrowserPositionDataToInputs(browserPosition, inputJson);
                if (finalInputJson == null)
                {
                    Logger.DTError("GenerateScriptToInject - could not add browser position data to input");
                    return null;
                }
            }
            else
            {
                finalInputJson = inputJson;
            }


            // Get actual script.     
            var script = _scriptsManager.GetString(scriptName);


            // Create ready to execute payload.
            var trigger = string.Format(_scriptsManager.GetString(ScriptResources.InjectedTriggerScriptName), finalInputJson);


            // string.Format fills the trigger template with the inputs as {0}, so the inputs
            // become a literal JavaScript object in the call. Script plus trigger is then wrapped
            // as one expression.
            return AppendWrapSetupAndCleanup(script + trigger);
        }

        /// <summary>
        /// inputJson must be a JSON object. The method adds the topmost window origin, the render
        /// offsets and a zoom of 1; width and height are not passed. It returns null if the input
        /// cannot be parsed or already contains one of these keys, since Dictionary.Add throws on a
        /// duplicate.
        /// </summary>
        private static string AddBrowserPositionDataToInputs(BrowserPositionData browserPosition, string inputJson)
        {
            if (browserPosition == null)
            {
                return null;
            }
            
            try
            {
                var obj = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(inputJson);
                if (obj == null)
                {
                    Logger.DTError($"AddBrowserPositionDataToInputs - could not deserialize input");
                    return null;
                }

                obj.Add("windowLeft", browserPosition.TopmostWindowLeft);
                obj.Add("windowTop", browserPosition.TopmostWindowTop);
                obj.Add("pageRenderOfsX", browserPosition.RenderOffsetX);
                obj.Add("pageRenderOfsY", browserPosition.RenderOffsetY);
                obj.Add("pageZoomValue", 1);
                return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            }
            catch (Exception e)
            {
                Logger.DTError("AddBrowserPositionDataToInputs failed. Message: " + e.Message);
                return null;
            }
        }

        private static async Task<RequestResultCode> SetupUtilityScripts(this IBrowser browser)
        {            
            // When the check reports the current utility scripts as present, nothing is injected
            // again.
            if ((await browser.AreUtilityScriptsLoaded()))
            {
                return RequestResultCode.Success;
            }


            Logger.DTInfo("SetupContentScripts - setting up tools scripts for browser " + browser.Id);
            var allScripts = "";
            // All utility scripts are joined in list order, one per line, and executed as a single
            // wrapped payload.
            foreach (var scriptName in _utilityScripts)
            {
                allScripts += _scriptsManager.GetString(scriptName) + "\n";
            }
            var scriptToExec = AppendWrapSetupAndCleanup(allScripts);


            // A failed setup is returned as its status, which Handle turns into
            // UtilityScriptsSetupFailed.
            var executionResult = await browser.ExecuteScript(scriptToExec);
            if (executionResult.Status != RequestResultCode.Success)
            {
                Logger.DTError($"SetupContentScripts failed - failed to execute the setup script. Error: {executionResult.Status}");
            }
            
            return executionResult.Status;
        }

        private static async Task<bool> AreUtilityScriptsLoaded(this IBrowser browser)
        {
            string script = _scriptsManager.GetString(ScriptResources.TestUtilityScriptsLoadedScriptName);

            script = AppendWrapSetupAndCleanup(script);

            var result = await browser.ExecuteScript(script);
            // Anything other than a successful boolean answer, including a failed execution,
            // counts as not loaded.
            if (result.Status == RequestResultCode.Success && result.Data is bool)
            {
                return (bool)result.Data;
            }


            // Let's assume the check failed. It's better to inject the tools again.
            // Hopefully the page didn't implement OUR tools already.
            return false;
        }

        private static RequestResultRaw Error(RequestResultCode code)
        {
            return new RequestResultRaw(code);
        }

        private static string AppendWrapSetupAndCleanup(string script)
        {
            var wrapInputs = _scriptsManager.GetString(ScriptResources.WrapInputsScriptName);
            // Produces a self-invoking function that runs the input setup and the wrap script,
            // assigns the payload to result, runs cleanup, and returns result. The payload must
            // therefore be a single expression. The input setup text is looked up on every call,
            // while the wrap scripts come from the caches.
            return
                "(function() {\n" +
                    wrapInputs + "\n" +
                    WrapScript + "\n" +
                    "result = " + script + ";\n" +
                    WrapCleanupScript + "\n" +
                    "return result; })()";
        }

        /// <summary>
        /// Names are resolved through ScriptResources.GetString, so generated scripts and resource
        /// scripts can be mixed here; the version, tracing and embedded-browser entries come from
        /// CodeGenScripts.
        /// </summary>
        private static readonly System.Collections.Generic.List<string> _utilityScripts = new System.Collections.Generic.List<string>
        {
            ScriptResources.IsEmbeddedBrowserScriptName,
            "cross-browser",
            "Tools",
            "aaname",
            "DocumentList",
            "HtmlTools",
            "Constants",
            "MouseEvents",
            "KeyboardEvents",
            "KeyboardEventsDebugger",
            "SelectorTools",
            "Trace",
            "ChromeSpecific",
            "CustomIdCache",
            "ContentCommon",
            "CrossOriginContent",
            "AttributeValue",
            "ResultsCollection",
            "PageContextTools",
            "SapFiori",
            "HtmlContentWalker",
            ScriptResources.VersionScriptName,
            ScriptResources.EnableTracingScriptName,
            "ExtractDataTools",
            "ExtractMetadataTools",
            "ShadowDom",
            "VisibilityTools",
            "SalesForce",
        };

        /// <summary>
        /// Created once for the class, so its choice between full and minified resources is fixed
        /// at that moment.
        /// </summary>
        private static readonly ScriptResources _scriptsManager = new ScriptResources();

        private static string _wrapScript           = null;
        private static string _wrapCleanupScript    = null;
    }
}
