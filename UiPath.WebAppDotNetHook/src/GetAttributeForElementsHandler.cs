/*
 * Reads one HTML attribute for a list of elements in a single request. Handle checks the input
 * types, then builds a GetHtmlAttribute call for each customId with GetHtmlAttributeTools. Each
 * call is awaited before the next one starts, and the values are collected in list order under
 * attributeValues. Error logs the reason and returns retCode 0 with an empty list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.ManagedDotNetHook;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UiPath.WebAppDotNetHook
{
    internal static class GetAttributeForElementsHandler
    {
        /// <summary>
        /// GetAttributeForElements
        /// 
        /// Makes multiple calls to GetHtmlAttribute (the input json changing for each call) and then it returns all the results.
        /// This reduces overhead when the warmup for multiple handlers for a single page load is done in C# (as opposed to Py).
        /// </summary>
        /// <param name="browser"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static async Task<RequestResultRaw> Handle(IBrowser browser, InputMessage msg)
        {
            // check fields
            var inputDict = JsonTools.JsonToDict(msg.InputJson);
            if (inputDict == null || !inputDict.ContainsKey("customIdList") || !inputDict.ContainsKey("attributeName"))
            {
                return Error(RequestResultCode.InputErrorJsonParse, "input json could not be parsed or expected fields not present.");
            }
            // customIdList must be a JSON array and attributeName a JSON string. A number or null
            // for attributeName fails here even though the key is present.
            if (!(inputDict["customIdList"] is JArray) || !(inputDict["attributeName"] is string))
            {
                return Error(RequestResultCode.InputErrorJsonParse, "customIdList or attributeName don't have expected types.");
            }

            var idList = inputDict["customIdList"] as JArray;
            var attributeName = inputDict["attributeName"] as string;

            var results = new List<string>();

            // The first failing element aborts the whole request, so no partial list is returned.
            // An empty customIdList yields Success with an empty attributeValues.
            foreach (var el in idList)
            {
                // Each array item is turned into text with ToString, so a numeric id is sent as
                // its digits.
                var getArgument = GetHtmlAttributeTools.ToGetHtmlAttributeInput(el.ToString(), attributeName);
                var result = await browser.Handle(new ScriptRequest("GetHtmlAttribute", false), new BaseScriptInputs { InputJson = getArgument });
                if (result.Status != RequestResultCode.Success ||
                    !GetHtmlAttributeTools.ExtractGetHtmlAttributeResult(result.Data as string, out var jsVal, out var retCode) || retCode <= 0)
                {
                    return Error(result.Status, "individual call failed");
                }

                results.Add(jsVal);
            }

            var returnValue = new Dictionary<string, object> { { "retCode", 1 }, { "attributeValues", results } };
            return new RequestResultRaw(RequestResultCode.Success, returnValue);
        }

        private static RequestResultRaw Error(RequestResultCode code, string errorMsg)
        {
            Logger.DTError($"GetAttributeForElementsHandler: returning {code.ToString()} because {errorMsg}");
            var errorResult = new Dictionary<string, object> { { "retCode", 0 }, { "attributeValues", new List<int>() } };
            return new RequestResultRaw(code, errorResult);
        }
    }
}
