/*
 * Turns a raw JSON request string into a JSON reply string. RequestHandler parses the envelope
 * into an InputMessage, looks the message id up in a fixed table and dispatches to one of three
 * request kinds. CallbackRequest handlers run without a browser. CallbackRequestWithBrowser
 * handlers and ScriptRequests first need a browser found from the window handle and id, and
 * ScriptRequests are then run through the browser's Handle extension, which injects a named
 * script. Every reply, success or error, is the same two-field envelope of resultCode and
 * resultJson. BasicInterop is the static entry the native side calls to start WebApp and to locate
 * a browser by point or by focus.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UiPath.ManagedDotNetHook;

namespace UiPath.WebAppDotNetHook
{
    internal class RequestHandler
    {
        /// <summary>
        /// Maps each supported message id to how it is served; an id absent from this table is
        /// answered with InputErrorMessageIdNotImplemented. It is filled once in the constructor
        /// and only read afterwards.
        /// </summary>
        private Dictionary<BrowserNative.ENativeMessage, IRequest> _requestInfos;

        public RequestHandler()
        {
            // The second ScriptRequest argument is true for requests that work with screen
            // coordinates, such as point, rectangle, click and text-from-rect. That flag makes
            // Handle compute the browser's window position and add it to the script inputs.
            // Handshake and the two FindBrowser... handlers are plain CallbackRequests, so they
            // run without any browser lookup.
            _requestInfos = new Dictionary<BrowserNative.ENativeMessage, IRequest>
            {
                { BrowserNative.ENativeMessage.GetHtmlFromPoint,         new ScriptRequest("GetHtmlFromPoint", true) },
                { BrowserNative.ENativeMessage.GetHtmlAttribute,         new CallbackRequestWithBrowser(GetHtmlAttributeHandler.Handle) },
                { BrowserNative.ENativeMessage.IsHtmlElemValid,          new ScriptRequest("IsHtmlElemValid") },
                { BrowserNative.ENativeMessage.ScrollIntoView,           new ScriptRequest("ScrollIntoView") },
                { BrowserNative.ENativeMessage.GetHtmlRectangle,         new ScriptRequest("GetHtmlRectangle", true) },
                { BrowserNative.ENativeMessage.GetHtmlAncestryInfo,      new ScriptRequest("GetHtmlAncestryInfo") },
                { BrowserNative.ENativeMessage.FindWebCtrlElements,      new CallbackRequestWithBrowser(FindWebCtrlElementsHandler.Handle) },
                { BrowserNative.ENativeMessage.GetHtmlAttrValuesList,    new ScriptRequest("GetHtmlAttrValuesList") },
                { BrowserNative.ENativeMessage.HtmlGetSelectedItems,     new ScriptRequest("HtmlGetSelectedItems") },
                { BrowserNative.ENativeMessage.GetHtmlValue,             new ScriptRequest("GetHtmlValue") },
                { BrowserNative.ENativeMessage.InjectAndRunJs,           new ScriptRequest("InjectAndRunJs") },
                { BrowserNative.ENativeMessage.IsBrowserTabActive,       new CallbackRequestWithBrowser(OnIsBrowserTabActive) },
                { BrowserNative.ENativeMessage.GetHtmlElemById,          new CallbackRequestWithBrowser(OnGetHtmlElemById) },
                { BrowserNative.ENativeMessage.FindBrowserWithAttributes,     new CallbackRequest(FindBrowserWithAttributesHandler.Handle) },
                { BrowserNative.ENativeMessage.FindAllBrowsersWithAttributes, new CallbackRequest(FindAllBrowsersWithAttributesHandler.Handle) },
                { BrowserNative.ENativeMessage.ClickHtmlElem,            new ScriptRequest("ClickHtmlElem", true) },
                { BrowserNative.ENativeMessage.GetHtmlDevicePixelRatio,  new ScriptRequest("GetHtmlDevicePixelRatio") },
                { BrowserNative.ENativeMessage.SetFocusedHtmlElement,    new ScriptRequest("SetFocusedHtmlElement") },
                { BrowserNative.ENativeMessage.IsHtmlElemDisabled,       new ScriptRequest("IsHtmlElemDisabled") },
                { BrowserNative.ENativeMessage.HtmlSetSelectedItems,     new ScriptRequest("HtmlSetSelectedItems") },
                { BrowserNative.ENativeMessage.CheckHtmlElem,            new ScriptRequest("CheckHtmlElem", true) },
                { BrowserNative.ENativeMessage.WriteTextHtmlElem,        new ScriptRequest("WriteTextHtmlElem") },
                { BrowserNative.ENativeMessage.SetHtmlAttribute,         new ScriptRequest("SetHtmlAttribute") },
                { BrowserNative.ENativeMessage.GetHtmlAttributesList,    new ScriptRequest("GetHtmlAttributesList") },
                { BrowserNative.ENativeMessage.GetTextFromScreenRect,    new ScriptRequest("GetTextFromScreenRect", true) },
                { BrowserNative.ENativeMessage.GetRectFromText,          new ScriptRequest("GetRectFromText", true) },
                { BrowserNative.ENativeMessage.Handshake,                new CallbackRequest(OnHandshake) },
                { BrowserNative.ENativeMessage.GetSelectorAttributeNames, new ScriptRequest("GetSelectorAttributeNames") },
                { BrowserNative.ENativeMessage.GetHtmlValueForElements,  new CallbackRequestWithBrowser(GetHtmlValueForElementsHandler.Handle) },
                { BrowserNative.ENativeMessage.GetAttributeForElements,  new CallbackRequestWithBrowser(GetAttributeForElementsHandler.Handle) },
                { BrowserNative.ENativeMessage.SimulateEvent,            new ScriptRequest("SimulateEvent") },
                { BrowserNative.ENativeMessage.GetFocusedHtmlElement,    new ScriptRequest("GetFocusedHtmlElement") },
                { BrowserNative.ENativeMessage.GetHtmlIndex,             new ScriptRequest("GetHtmlIndex") },
                { BrowserNative.ENativeMessage.GetSapFioriAllColLabels,  new ScriptRequest("GetSapFioriAllColLabels") },
                { BrowserNative.ENativeMessage.ExtractMetadata,          new ScriptRequest("ExtractMetadata") },
                { BrowserNative.ENativeMessage.ExtractData,              new ScriptRequest("ExtractData") },
                { BrowserNative.ENativeMessage.IsSamplePartOfANewColumn, new ScriptRequest("IsSamplePartOfANewColumn") },
                { BrowserNative.ENativeMessage.IsTabContentAccessible,   new CallbackRequestWithBrowser(OnIsTabContentAccessible) },
                { BrowserNative.ENativeMessage.IsHtmlVisible,            new ScriptRequest("IsHtmlVisible") },
            };
        }

        /// <summary>
        /// Parse failures, unknown ids and missing browsers come back as an error envelope rather
        /// than an exception. The kind checks run in a fixed order: CallbackRequest before the
        /// browser lookup, then CallbackRequestWithBrowser, then ScriptRequest. Only requests that
        /// need a browser can therefore fail with CouldNotFindBrowser.
        /// </summary>
        public async Task<string> ProcessRawRequest(string request)
        {
            // extract request data
            var extractInputResult = ExtractRequestInput(request, out InputMessage inputMsg);
            if (extractInputResult != RequestResultCode.Success)
            {
                return ErrorJson(extractInputResult);
            }
            
            Logger.DTInfo($"ProcessRawRequest - processing request {inputMsg.MessageId}");

            // Check if request id implemented.
            if (_requestInfos.TryGetValue(inputMsg.MessageId, out IRequest requestInfo) == false)
            {
                Logger.DTError("ProcessRawRequest failed - unknown messageId.");
                return ErrorJson(RequestResultCode.InputErrorMessageIdNotImplemented);
            }
            
            // Check if we need to find the target browser.
            if (requestInfo is CallbackRequest callbackRequest)
            {
                // Answered before any browser lookup, so these messages succeed even when
                // browserWnd and browserId point at nothing.
                RequestResultRaw response = await callbackRequest.HandlerFunc(inputMsg);
                return RawResultToJson(response);
            }

            // Find target browser.
            IBrowser browser;
            // Only the out parameter is used here; the return value of FindBrowserFromId is
            // ignored, and a null browser is the failure signal.
            WebApp.Instance.FindBrowserFromId(inputMsg.BrowserWnd, inputMsg.BrowserId, out browser);
            if (browser == null)
            {
                Logger.DTError($"ProcessRawRequest failed - browser with wnd={inputMsg.BrowserWnd} and id={inputMsg.BrowserId} not found.");
                return ErrorJson(RequestResultCode.CouldNotFindBrowser);
            }

            if (requestInfo is CallbackRequestWithBrowser browserRequest)
            {
                RequestResultRaw response = await browserRequest.HandlerFunc(browser, inputMsg);
                return RawResultToJson(response);
            }

            // Runs the extension in IBrowserScriptExtensions: optional position data, script
            // generation, utility script setup, then execution with the request's timeout.
            if (requestInfo is ScriptRequest scriptRequest)
            {
                
                RequestResultRaw response = await browser.Handle(scriptRequest, inputMsg);
                return RawResultToJson(response);
            }
           
            // Reached only by a table entry whose IRequest is none of the three handled kinds.
            return ErrorJson(RequestResultCode.InputErrorMessageIdNotImplemented);
        }
        
        /// <summary>
        /// Reports browser.IsActive() as {"result": true or false}, and the returned status is
        /// Success whatever the answer.
        /// </summary>
        public Task<RequestResultRaw> OnIsBrowserTabActive(IBrowser browser, InputMessage msg)
        {
            bool isActive = browser.IsActive();
            var data = new Dictionary<string, object>
            {
                { "result", isActive },
            };
            return Task.FromResult(new RequestResultRaw(RequestResultCode.Success, data));
        }

        public async Task<RequestResultRaw> OnIsTabContentAccessible(IBrowser browser, InputMessage msg)
        {
            var isAccessible = false;
            // Executing an empty script is a probe: if the tab can run script at all, the status
            // is Success and the tab counts as accessible. A failed probe is still reported as a
            // successful request carrying result false.
            var executionResult = await browser.ExecuteScript(string.Empty);
            isAccessible = (executionResult.Status == RequestResultCode.Success);

            var data = new Dictionary<string, object>
            {
                { "result", isAccessible },
            };
            return new RequestResultRaw(RequestResultCode.Success, data);
        }

        /// <summary>
        /// Answers without touching any browser, with the fixed payload {"retCode": 1}.
        /// </summary>
        public Task<RequestResultRaw> OnHandshake(InputMessage msg)
        {
            var data = new Dictionary<string, object>
            {
                { "retCode", 1 },
            };

            return Task.FromResult(new RequestResultRaw(RequestResultCode.Success, data));
        }

        /// <summary>
        /// Wraps the GetHtmlElemById script. Its JSON result is parsed, must carry an integer
        /// isDocumentReady, and gains an isBrowserReady flag that combines that value with the
        /// browser's own loading state.
        /// </summary>
        public async Task<RequestResultRaw> OnGetHtmlElemById(IBrowser browser, InputMessage msg)
        {
            // Get result of normal handler.
            var htmlElemResult = await browser.Handle(new ScriptRequest("GetHtmlElemById"), msg);
            if (htmlElemResult.Status != RequestResultCode.Success)
            {
                return Error(htmlElemResult.Status);
            }

            // Append document ready detection results.
            if (browser.IsLoading(out bool isLoading) != RequestResultCode.Success)
            {
                // If the loading state cannot be read, the browser is treated as not loading, so
                // readiness then depends only on the script's isDocumentReady.
                isLoading = false;
            }

            // The script data is expected to be a JSON string. A non-string or unparsable value
            // gives null here and fails with ScriptResultDoesNotHaveExpectedFormat, as does an
            // isDocumentReady that is absent or not a long.
            var resultData = JsonTools.JsonToDict(htmlElemResult.Data as string);
            if (resultData == null || resultData.ContainsKey("isDocumentReady") == false || !(resultData["isDocumentReady"] is long))
            {
                Logger.DTError($"OnGetHtmlElemById - script result is not a string json or is missing isDocumentReady int property.");
                return Error(RequestResultCode.ScriptResultDoesNotHaveExpectedFormat);
            }

            // isBrowserReady is 1 only when the browser is not loading and isDocumentReady is
            // exactly 1. For example, isLoading false with isDocumentReady 1 gives 1, while
            // isLoading true or isDocumentReady 0 gives 0.
            resultData["isBrowserReady"] = isLoading || (long)resultData["isDocumentReady"] != 1 ? 0 : 1;
            return new RequestResultRaw(htmlElemResult.Status, resultData);
        }
        
        /// <summary>
        /// msg is assigned even on failure, so callers must check the returned code before using
        /// it. Any exception from deserializing or from int.Parse is reported as
        /// InputErrorJsonParse.
        /// </summary>
        private RequestResultCode ExtractRequestInput(string request, out InputMessage msg)
        {
            msg = new InputMessage();

            // Get request info.
            try
            {
                var fields = JsonConvert.DeserializeObject<Dictionary<string,string>>(request);
                if (fields == null)
                {
                    Logger.DTError("ExtractRequestInput failed - could not parse input json.");
                    return RequestResultCode.InputErrorJsonParse;
                }

                // browserWnd and messageId must be non-blank, and messageId may not be "-1".
                // browserId and inputJson only need to be present, so an empty browserId passes.
                bool hasBrowserWnd = fields.TryGetValue("browserWnd", out string inputBrowserWnd) && !String.IsNullOrWhiteSpace(inputBrowserWnd);
                bool hasBrowserId  = fields.TryGetValue("browserId", out string inputBrowserId);
                bool hasMessageId  = fields.TryGetValue("messageId", out string inputMessageId) && !String.IsNullOrWhiteSpace(inputMessageId) && inputMessageId != "-1";
                bool hasIputJson   = fields.TryGetValue("inputJson", out string inputInputJson);
                // timeoutMs is the one optional field; its absence is not checked below.
                bool hasTimeout    = fields.TryGetValue("timeoutMs", out string inputTimeout);

                if (!hasBrowserWnd || !hasBrowserId || !hasMessageId || !hasIputJson)
                {
                    Logger.DTError($"ExtractRequestInput failed - field missing from request. hasBrowserWnd={hasBrowserWnd} hasBrowserId={hasBrowserId} hasMessageId={hasMessageId} hasIputJson={hasIputJson}");
                    return RequestResultCode.InputErrorFieldMissing;
                }

                // browserWnd is read as a decimal 32-bit integer, so "1234" becomes window handle
                // 1234. A value outside int range throws and is reported as a parse error.
                msg.BrowserWnd  = new IntPtr(int.Parse(inputBrowserWnd));
                msg.BrowserId   = inputBrowserId;
                // The cast does not check the number against the enum; an id with no table entry
                // is rejected later in ProcessRawRequest.
                msg.MessageId   = (BrowserNative.ENativeMessage)int.Parse(inputMessageId);
                msg.InputJson   = inputInputJson;
                // A missing, zero or negative timeout leaves msg.Timeout at its default, while
                // "1500" sets a 1.5 second timeout.
                int timeoutMs   = hasTimeout ? int.Parse(inputTimeout) : 0;
                if (timeoutMs > 0)
                {
                    msg.Timeout = new TimeSpan(0, 0, 0, 0, timeoutMs);
                }
            }
            catch (Exception e)
            {
                Logger.DTError("ExtractRequestInput failed. Exception: " + e.Message);
                return RequestResultCode.InputErrorJsonParse;
            }

            return RequestResultCode.Success;
        }

        /// <summary>
        /// Builds an error envelope whose resultJson is an empty string and whose resultCode is the
        /// numeric value of code.
        /// </summary>
        private string ErrorJson(RequestResultCode code)
        {
            Logger.DTInfo("ProcessRawRequest - error json returned with code " + code.ToString());
            return $"{{ \"resultCode\" : {(int)code}, \"resultJson\" : \"\"}}";
        }

        /// <summary>
        /// Builds a result that carries only a status code, for handlers that fail before producing
        /// data.
        /// </summary>
        private RequestResultRaw Error(RequestResultCode code)
        {
            return new RequestResultRaw(code);
        }

        /// <summary>
        /// The data is serialized first and then embedded as a string, so resultJson holds JSON
        /// text that the receiver must parse a second time.
        /// </summary>
        public string RawResultToJson(RequestResultRaw rawResult)
        {
            bool dataToJsonSuccess = false;
            var dataString = "";
            // String data is taken as already being JSON and is passed through unchanged;
            // serializing it again would wrap it in another layer of quotes.
            if (rawResult.Data is string jsonString)
            {
                dataToJsonSuccess = true;
                dataString = jsonString;
            }
            else
            {
                dataToJsonSuccess = JsonTools.ObjectToJson(rawResult.Data, out dataString);
            }
            
            bool rawResultToJsonSuccess = JsonTools.ObjectToJson(new Dictionary<string, object>()
            {
                {"resultCode", (int)rawResult.Status},
                {"resultJson", dataString},
            }, out string result);

            // If either serialization fails, the partial output is discarded and
            // InvalidScriptResultJson replaces the original status.
            if (!dataToJsonSuccess || !rawResultToJsonSuccess)
            {
                Logger.DTError("RawResultToJson failed - script result could not be converted to json.");
                return $"{{ \"resultCode\" : {(int)RequestResultCode.InvalidScriptResultJson}, \"resultJson\" : \"\" }}";
            }

            return result;
        }
    }

    /// <summary>
    /// Describes a request served by injecting the script resource named by InjectedScriptName.
    /// NeedsPositionData tells Handle to add browser window coordinates to the script inputs first.
    /// </summary>
    class ScriptRequest : IRequest
    {
        private readonly string _injectedScriptName;
        private readonly bool _needsPositionData;

        public ScriptRequest(string scriptName, bool needsPositionData = false)
        {
            _injectedScriptName = scriptName;
            _needsPositionData = needsPositionData;
        }

        public string InjectedScriptName => _injectedScriptName;

        public bool NeedsPositionData => _needsPositionData;
    }
}

namespace UiPath.WebAppDotNetHook
{
    /// <summary>
    /// Entry the native hook reaches through DotNetExecutor, called on the target's UI thread: public static,
    /// not overloaded, VARIANT-friendly arguments; ref arguments carry values back.
    /// </summary>
    public static class BasicInterop
    {
        /// <summary>
        /// Starts WebApp (and its pipe) and returns the pipe name.
        /// </summary>
        public static string StartWebApp(ref bool isAppCompatible)
        {
            var webApp = WebApp.CreateInstance();
            isAppCompatible = webApp.IsAppCompatible;
            return webApp.GetMessagingEndpointName();
        }

        /// <summary>
        /// Returns a FindBrowserResultCode; on Success the browser's id and window.
        /// </summary>
        public static int FindBrowserFromPoint(int hWnd, int x, int y, ref string browserId, ref int browserWnd)
        {
            // The point is built from the x and y integers as given, and hWnd is widened into an
            // IntPtr.
            var code = WebApp.CreateInstance().FindBrowserFromPoint(new IntPtr(hWnd), new System.Windows.Point(x, y), out IBrowser browser);
            return ToResult(code, browser, ref browserId, ref browserWnd);
        }

        public static int FindBrowserFromFocus(int hWnd, ref string browserId, ref int browserWnd)
        {
            var code = WebApp.CreateInstance().FindBrowserFromFocus(new IntPtr(hWnd), out IBrowser browser);
            return ToResult(code, browser, ref browserId, ref browserWnd);
        }

        /// <summary>
        /// The result code is returned even when no browser was found. In that case browserId and
        /// browserWnd keep whatever values the caller passed in.
        /// </summary>
        private static int ToResult(FindBrowserResultCode code, IBrowser browser, ref string browserId, ref int browserWnd)
        {
            if (browser != null)
            {
                browserId = browser.Id;
                browserWnd = browser.BrowserWindow.ToInt32();
            }
            return (int)code;
        }
    }
}
