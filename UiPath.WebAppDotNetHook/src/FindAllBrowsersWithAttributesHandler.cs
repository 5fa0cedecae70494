/*
 * Lists every browser in the host app whose attributes match a given attribute map, up to a
 * requested count. Handle parses the input JSON and reads maxElems. It then walks the browsers
 * from WebApp.Instance and asks WebWidgetMatcher to score each one. Each match that has position
 * data becomes a dictionary shaped like the search-result class the caller deserializes into.
 * Errors return the same envelope of retCode and results, with retCode 0 and an empty list, so the
 * caller always sees both keys.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.ManagedDotNetHook;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UiPath.WebAppDotNetHook
{
    internal static class FindAllBrowsersWithAttributesHandler
    {
        /// <summary>
        /// FindAllBrowsersWithAttributes
        /// 
        /// Finds all browsers in the app that match the attributes sent in the argument
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static async Task<RequestResultRaw> Handle(InputMessage msg)
        {
            var inputDict = JsonTools.JsonToDict(msg.InputJson);
            if (inputDict == null)
            {
                return Error(RequestResultCode.InputErrorJsonParse, "could not parse input json.");
            }

            // maxElems is required, and any non-success code from its extraction is passed back
            // unchanged as the request status.
            var maxElemsResult = JsonTools.ExtractInteger(inputDict, "maxElems", out var maxElems);
            if (maxElemsResult != RequestResultCode.Success)
            {
                return Error(maxElemsResult, "could not extract maxElems from input.");
            }

            var browsers = WebApp.Instance.FindAllBrowsersInApp();
            var resultBrowsers = new List<Dictionary<string, object>>();

            foreach (var browser in browsers)
            {
                // The whole input dictionary, attrMap included, goes to the matcher together with
                // the request timeout, and browsers are scored one at a time in the order
                // FindAllBrowsersInApp returns them.
                var match = await WebWidgetMatcher.CheckWebWidgetMatch(inputDict, browser, msg.Timeout);
                // A failed match check is treated like a non-match, so one browser that cannot be
                // scored does not fail the whole search.
                if (match.Status != RequestResultCode.Success || !match.IsMatch)
                {
                    continue;
                }

                var posData = browser.GetBrowserPositionData();
                if (posData == null)
                {
                    Logger.DTInfo("FindAllBrowsersWithAttributesHandler: Could not get position data for browser. Skipping.");
                    continue;
                }

                resultBrowsers.Add(BrowserAsWebAppSerializableSearchResult(browser, match.MatchingScore, posData));
                // The cap is checked only after adding, so at least one match is returned whenever
                // any exists: with maxElems 0 the first match is added, Count becomes 1, 1 >= 0
                // holds and the loop stops.
                if (resultBrowsers.Count >= maxElems)
                {
                    break;
                }
            }

            // retCode 1 marks success even when no browser matched and results is empty.
            var resultStruct = new Dictionary<string, object> { { "retCode", 1 }, { "results", resultBrowsers } };
            return new RequestResultRaw(RequestResultCode.Success, resultStruct);
        }

        /// <summary>
        /// Serializes a browser into the UiPath.Web.Activities.WebAppSerializableSearchResult class.
        /// Because we don't want to create a circular dependency (we don't know about that assembly)
        /// we construct a dictionary with the same fields in the corresponding class with the same name
        /// as it will work for Newtonsoft Json serialization.
        /// </summary>
        /// <param name="browser"></param>
        /// <param name="matchScore"></param>
        /// <param name="posData"></param>
        /// <returns></returns>
        private static Dictionary<string, object> BrowserAsWebAppSerializableSearchResult(IBrowser browser, JObject matchScore, BrowserPositionData posData)
        {
            var posRect = posData.GetRenderRect();
            // m_position holds the render rectangle as left, top, right, bottom, and
            // m_matchingScore passes the matcher's JObject through as it is.
            return new Dictionary<string, object>
            {
                { "m_customId", browser.Id },
                { "m_matchingScore", matchScore },
                { "m_hWnd", browser.BrowserWindow.ToInt32() },
                { "m_position", new List<int> { posRect.Left, posRect.Top, posRect.Right, posRect.Bottom } }
            };
        }

        private static RequestResultRaw Error(RequestResultCode code, string errorMsg)
        {
            Logger.DTError($"FindAllBrowsersWithAttributesHandler: returning {code.ToString()} because {errorMsg}");
            var errorResult = new Dictionary<string, object> { { "retCode", 0 }, { "results", new List<int>() } };
            return new RequestResultRaw(code, errorResult);
        }
    }
}
