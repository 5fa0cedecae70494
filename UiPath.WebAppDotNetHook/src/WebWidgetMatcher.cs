/*
 * Decides whether a browser matches an attribute map and returns its matching score.
 * CheckWebWidgetMatch reads attrMap from the inputs and stops early when it is empty. Attributes
 * that GetHtmlAttributeHandler can read directly are prefilled into a noInjectionValues object.
 * The inputs are then sent as JSON to the BrowserMatchesWithAttributes script, and isMatch and
 * matchingScore are parsed from its reply. Only an unreadable attrMap or a failed serialization
 * gives a non-success status, while script failures come back as a plain non-match.
 */
using System;
using Newtonsoft.Json.Linq;
using UiPath.ManagedDotNetHook;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace UiPath.WebAppDotNetHook
{
    internal static class WebWidgetMatcher
    {
        /// <summary>
        /// Score used when there is nothing to compare: every statistic is 1, so the browser counts
        /// as a full match, and this same instance is handed to every such caller.
        /// </summary>
        private static readonly JObject NoAttributesMatchingScore = new JObject
        {
            { "max", 1 },
            { "min", 1 },
            { "average", 1 },
            { "sum", 1 },
            { "count", 1 }
        };

        /// <summary>
        /// MatchingScore is null whenever the result comes from an error or from a script reply
        /// that could not be used.
        /// </summary>
        public struct MatchInfo
        {
            public readonly RequestResultCode Status;
            public readonly bool IsMatch;
            public readonly JObject MatchingScore;

            public MatchInfo(RequestResultCode status, bool isMatch, JObject matchingScore)
            {
                Status = status;
                IsMatch = isMatch;
                MatchingScore = matchingScore;
            }
        }

        /// <summary>
        /// CheckWebWidgetMatch
        /// 
        /// Validates w/ the input JObject against the attributes sent in the inputs. Will also inject an additional value called
        /// noInjectionValues that is used for attribute="url"/"title"/"readystate" which are attributes that don't require a JS injection
        /// to acquire their value.
        /// </summary>
        /// <param name="inputs"></param>
        /// <param name="widget"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static async Task<MatchInfo> CheckWebWidgetMatch(Dictionary<string, object> inputs, IBrowser widget, TimeSpan? timeout)
        {
            var attrMapResult = JsonTools.ExtractObject(inputs, "attrMap", out var attrMap);
            if (attrMapResult != RequestResultCode.Success)
            {
                return Error(attrMapResult, "could not extract attrMap from input.");
            }

            // An absent or empty attrMap matches every browser without running any script.
            if (attrMap == null || !attrMap.HasValues)
            {
                return new MatchInfo(RequestResultCode.Success, true, NoAttributesMatchingScore);
            }

            // Built from noInjectionValues first and then merged with the caller's inputs, so the
            // caller's dictionary itself is never modified.
            var cloneOfInputs = new JObject();

            // check to see if we can resolve values directly - done before native call to elide overhead.
            var noInjectionValues = new JObject();
            // the no injection values will be used by dot net code to determine if we can skip the slow python invoke scripts.
            cloneOfInputs.Add("noInjectionValues", noInjectionValues);
            foreach (var attr in attrMap)
            {
                var attrName = attr.Key;
                // A failed direct read just leaves that attribute to the script; for example, an
                // attrMap with url and tag on a loaded page yields noInjectionValues {"url":
                // current URL} while tag is resolved by the script.
                var noInjectVal = GetHtmlAttributeHandler.GetBrowserAttributeNoInjection(widget, attrName);
                if (noInjectVal.Status == RequestResultCode.Success)
                {
                    // Data comes from the handler's Success helper, which always stores an
                    // attrValue key.
                    if (noInjectVal.Data is Dictionary<string, object> dict)
                    {
                        // just copy the value.
                        noInjectionValues.Add(attrName, new JValue(dict["attrValue"]));
                    }
                }
            }

            // change the input if any no injection values.
            string argument = null;
            // The extended object is sent only when at least one value was resolved; otherwise the
            // original inputs are serialized unchanged.
            if (noInjectionValues.HasValues)
            {       
                cloneOfInputs.Merge(JObject.FromObject(inputs));
                if (!JsonTools.ObjectToJson(cloneOfInputs, out argument))
                {
                    return Error(RequestResultCode.Fail, "could not generate inputs with noInjectionValues.");
                }
            }
            else if (!JsonTools.ObjectToJson(inputs, out argument))
            {
                return Error(RequestResultCode.Fail, "could not generate inputs.");
            }
            
            var rawResult = await widget.Handle(new ScriptRequest("BrowserMatchesWithAttributes", false), new InputMessage { InputJson = argument, Timeout = timeout });
            if (rawResult.Status == RequestResultCode.Success)
            {
                var outputJson = rawResult.Data as string;
                if (outputJson != null)
                {
                    var resDict = JsonTools.JsonToDict(outputJson);
                    // The reply must parse and hold both an integer isMatch and an object
                    // matchingScore, and any positive isMatch counts as a match.
                    if (resDict != null && JsonTools.ExtractInteger(resDict, "isMatch", out var isMatch) == RequestResultCode.Success && JsonTools.ExtractObject(resDict, "matchingScore", out var matchingScore) == RequestResultCode.Success)
                    {
                        return new MatchInfo(RequestResultCode.Success, isMatch > 0, matchingScore);
                    }
                }
            }

            // A script error, non-string data or an incomplete reply is reported with Success
            // status and no match, so callers skip this browser rather than fail.
            return new MatchInfo(RequestResultCode.Success, false, null);
        }

        private static MatchInfo Error(RequestResultCode code, string errorMsg)
        {
            Logger.DTError($"{nameof(WebWidgetMatcher)}: returning {code.ToString()} because: {errorMsg}");
            return new MatchInfo(code, false, null);
        }
    }
}
