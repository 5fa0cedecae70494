/*
 * Reads one HTML attribute of a browser, either straight from browser properties or by running the
 * GetHtmlAttribute script through the browser. Handle validates customId and attrName and tries
 * the direct route only when customId is empty. It falls back to the script route otherwise, or
 * when the direct route fails. WebWidgetMatcher also calls GetBrowserAttributeNoInjection to
 * prefill attribute values before its match script runs. Results carry retCode and attrValue, with
 * retCode 0 and an empty value on error.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.ManagedDotNetHook;

namespace UiPath.WebAppDotNetHook
{
    internal static class GetHtmlAttributeHandler
    {
        /// <summary>
        /// GetHtmlAttribute
        /// 
        /// Gets the specified HTML attribute for an element.
        /// </summary>
        /// <param name="browser"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static async Task<RequestResultRaw> Handle(IBrowser browser, InputMessage msg)
        {
            // check fields
            var inputDict = JsonTools.JsonToDict(msg.InputJson);
            // A missing key, or a customId or attrName that is not a string, ends at the single
            // parse error at the bottom of the method.
            if (inputDict != null && inputDict.ContainsKey("customId") && inputDict.ContainsKey("attrName"))
            {
                var id = inputDict["customId"] as string;
                if (id != null)
                {
                    var attrName = inputDict["attrName"] as string;
                    if (attrName != null)
                    {
                        Logger.DTInfo($"GetHtmlAttributeHandler.Handle - getting attribute={attrName} for id={id}.");

                        // for this specific case we can test a no-injection solution, that being a call to IsLoading
                        // because our injection requires WPM.DoEvents which can cause ObjectDisposedExceptions when 
                        // calls in its event queue operate on a disposed browser.
                        if (id.Length == 0)
                        {
                            var noInjectionValue = GetBrowserAttributeNoInjection(browser, attrName.ToLower());
                            // A non-success status here is not an error; it only means the script
                            // route below must be used.
                            if (noInjectionValue.Status == RequestResultCode.Success)
                            {
                                Logger.DTInfo("GetHtmlAttributeHandler.Handle - got attribute without injection.");
                                return noInjectionValue;
                            }
                        }

                        // Get the real thing by handler. Will inject JS and trigger an event to retreive the value.
                        return await browser.Handle(new ScriptRequest("GetHtmlAttribute", false), msg);
                    }
                }
            }
            
            return Error(RequestResultCode.InputErrorJsonParse, "could not parse input json.");
        }

        public static RequestResultRaw GetBrowserAttributeNoInjection(IBrowser browser, string attrName)
        {
            // The loading state decides whether an empty title or URL can be trusted, and whether
            // readiness is reported as ready.
            var result = browser.IsLoading(out var isLoading);
            if (result != RequestResultCode.Success)
            {
                Logger.DTWarning("GetHtmlAttributeHandler.GetBrowserAttributeNoInjection - could not get IsLoading property, skipping.");
                // allow it to continue to the slower injection route.
                return new RequestResultRaw(result);
            }

            // Names are compared exactly, so a name such as "Title" that was not lowercased ends
            // in Fail.
            if (attrName == "pagetitle" || attrName == "title")
            {
                // A non-empty title is returned at any time, but an empty one only after loading
                // has finished; for example, isLoading true with title "" falls through to Fail.
                if (browser.GetTitle(out var title) == RequestResultCode.Success && (!isLoading || title != ""))
                {
                    return Success(title);
                }
            }
            else if (attrName == "url")
            {
                // Same rule as the title: an empty URL is accepted only when the page is not
                // loading.
                if (browser.GetURL(out var url) == RequestResultCode.Success && (!isLoading || url != ""))
                {
                    return Success(url);
                }
            }
            else if (attrName == "readystate")
            {
                // Readiness is reduced to "0" while loading and "1" otherwise, and this branch
                // never fails once IsLoading succeeded.
                return Success(isLoading ? "0" : "1");
            }

            // Fail covers unknown names and values not yet trustworthy, and callers treat it as a
            // signal to use the script instead.
            return new RequestResultRaw(RequestResultCode.Fail);
        }

        private static RequestResultRaw Error(RequestResultCode code, string errorMsg)
        {
            Logger.DTError($"GetHtmlAttributeHandler: returning {code.ToString()} because {errorMsg}");
            var errorResult = new Dictionary<string, object> { { "retCode", 0 }, { "attrValue", "" } };
            return new RequestResultRaw(code, errorResult);
        }

        private static RequestResultRaw Success(string attrValue)
        {
            var success = new Dictionary<string, object> { { "retCode", 1 }, { "attrValue", attrValue } };
            return new RequestResultRaw(RequestResultCode.Success, success);
        }
    }
}
