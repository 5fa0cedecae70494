/*
 * Finds the Nth browser in the app whose widget matches the given attributes, and reports its id,
 * window handle and whether it looks ready. Handle parses the input and walks the browsers from
 * WebApp.Instance in enumeration order, checking each with WebWidgetMatcher. It then asks
 * IsBrowserLoading for the readiness flag. Error builds the same four-key payload with retCode 0,
 * so callers see one shape either way.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.ManagedDotNetHook;
using Newtonsoft.Json;

namespace UiPath.WebAppDotNetHook
{
    internal static class FindBrowserWithAttributesHandler
    {
        /// <summary>
        /// FindBrowserWithAttributes
        /// 
        /// Finds a browser in the app that matches the attributes sent in the argument
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static async Task<RequestResultRaw> Handle(InputMessage msg)
        {
            var inputDict = JsonTools.JsonToDict(msg.InputJson);
            if (inputDict == null)
            {
                return Error(RequestResultCode.InputErrorJsonParse);
            }

            // index is 1-based because it is compared only after cIndex is incremented: index 2
            // selects the second matching browser, and 0 or a negative value never matches.
            var indexResult = JsonTools.ExtractInteger(inputDict, "index", out var index);
            if (indexResult != RequestResultCode.Success)
            {
                return Error(indexResult);
            }

            var browsers = WebApp.Instance.FindAllBrowsersInApp();

            var cIndex = 0;
            IBrowser targetBrowser = null;
            foreach (var browser in browsers)
            {
                var match = await WebWidgetMatcher.CheckWebWidgetMatch(inputDict, browser, msg.Timeout);
                // A matcher failure for one browser is treated like a non-match, so the search
                // goes on with the remaining browsers.
                if (match.Status != RequestResultCode.Success || !match.IsMatch)
                {
                    continue;
                }

                cIndex++;
                if (cIndex == index)
                {
                    targetBrowser = browser;
                    break;
                }
            }

            // Finding no browser is not a request failure: the status stays Success and only
            // retCode 0 in the payload says nothing was found.
            if (targetBrowser == null)
            {
                Logger.DTInfo("FindBrowserWithAttributesHandler: no browser found with given attributes and index.");
                return Error(RequestResultCode.Success);
            }

            var isLoading = await IsBrowserLoading(targetBrowser, msg.Timeout);
            var res = new Dictionary<string, object>
            {
                { "retCode", 1 },
                { "browserId", targetBrowser.Id },
                { "isBrowserReady", isLoading ? 0 : 1 },
                { "browserHWnd", targetBrowser.BrowserWindow.ToInt32() },
            };

            return new RequestResultRaw(RequestResultCode.Success, res);
        }

        private static RequestResultRaw Error(RequestResultCode code)
        {
            var errorResult = new Dictionary<string, object>
            {
                { "retCode", 0 },
                { "browserId", "" },
                { "isBrowserReady", 0 },
                { "browserHWnd", 0 }
            };

            return new RequestResultRaw(code, errorResult);
        }

        /// <summary>
        /// Uses the browser's own IsLoading answer first. Only when that call does not succeed does
        /// it read readystate of the document (empty customId) through the GetHtmlAttribute script.
        /// Any failure there yields false, so the browser is then reported as ready.
        /// </summary>
        private static async Task<bool> IsBrowserLoading(IBrowser browser, TimeSpan? timeout)
        {
            if (browser.IsLoading(out var value) == RequestResultCode.Success)
            {
                return value;
            }

            var getArgument = GetHtmlAttributeTools.ToGetHtmlAttributeInput("", "readystate");
            var result = await browser.Handle(new ScriptRequest("GetHtmlAttribute", false), new BaseScriptInputs { InputJson = getArgument, Timeout = timeout });
            if (result.Status != RequestResultCode.Success ||
                !GetHtmlAttributeTools.ExtractGetHtmlAttributeResult(result.Data as string, out var jsVal, out var retCode) || retCode <= 0)
            {
                // don't reject in this case, if our call fails we'll just not set ready=false
                return false;
            }

            return jsVal == "0";
        }
    }
}
