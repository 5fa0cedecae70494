/*
 * Reads the HTML value of many elements in one request. Handle validates customIdList and
 * getFullText, then for each id serializes a GetHtmlValue input with ToGetHtmlValueInput. It
 * awaits the script call and parses the reply with ExtractGetHtmlValueResult, gathering the values
 * in input order under htmlValues. Error logs the reason and returns retCode 0 with an empty list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.ManagedDotNetHook;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UiPath.WebAppDotNetHook
{
    internal static class GetHtmlValueForElementsHandler
    {
        /// <summary>
        /// GetHtmlValueForElements
        /// 
        /// Makes multiple calls to GetHtmlValue (the input json changing for each call) and then it returns all the results.
        /// This reduces overhead when the warmup for multiple handlers for a single page load is done in C# (as opposed to Py).
        /// </summary>
        /// <param name="browser"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static async Task<RequestResultRaw> Handle(IBrowser browser, InputMessage msg)
        {
            // check fields
            var inputDict = JsonTools.JsonToDict(msg.InputJson);
            if (inputDict == null || !inputDict.ContainsKey("customIdList") || !inputDict.ContainsKey("getFullText"))
            {
                return Error(RequestResultCode.InputErrorJsonParse, "input json could not be parsed or expected fields not present.");
            }
            // getFullText must be a JSON integer, which Json.NET stores as long. A value of true,
            // false or a string fails this check.
            if (!(inputDict["customIdList"] is JArray) || !(inputDict["getFullText"] is long))
            {
                return Error(RequestResultCode.InputErrorJsonParse, "customIdList or getFullText don't have expected types.");
            }

            var idList = inputDict["customIdList"] as JArray;
            var getFullText = (long)inputDict["getFullText"];

            var results = new List<string>();

            // Calls run one after another. The first failure returns the error payload and drops
            // any values already read. An empty list yields Success with no values.
            foreach (var el in idList)
            {
                var getArgument = ToGetHtmlValueInput(el.ToString(), getFullText);
                var result = await browser.Handle(new ScriptRequest("GetHtmlValue", false), new BaseScriptInputs { InputJson = getArgument });
                // A script retCode of zero or less counts as a failure even when the call itself
                // reported Success.
                if (result.Status != RequestResultCode.Success ||
                    !ExtractGetHtmlValueResult(result.Data as string, out var jsVal, out var retCode) || retCode <= 0)
                {
                    return Error(result.Status, "individual call failed");
                }

                results.Add(jsVal);
            }

            var returnValue = new Dictionary<string, object> { { "retCode", 1 }, { "htmlValues", results } };
            return new RequestResultRaw(RequestResultCode.Success, returnValue);
        }

        /// <summary>
        /// getFullText is passed through unchanged as a number. The dictionary is serialized so
        /// that ids containing quotes still produce valid JSON.
        /// </summary>
        private static string ToGetHtmlValueInput(string id, long getFullText)
        {
            JsonTools.ObjectToJson(new Dictionary<string, object> { { "customId", id }, { "getFullText", getFullText } }, out var json);
            return json;
        }

        private static bool ExtractGetHtmlValueResult(string outputJson, out string value, out long retCode)
        {
            value = "";
            retCode = -1;

            var resDict = JsonTools.JsonToDict(outputJson);
            // A reply needs a string value and an integer retCode. Otherwise this returns false
            // with value "" and retCode -1, and the caller treats that element as failed.
            if (resDict == null || !resDict.ContainsKey("value") || !resDict.ContainsKey("retCode") || !(resDict["value"] is string) || !(resDict["retCode"] is long))
            {
                return false;
            }

            value = resDict["value"] as string;
            retCode = (long)resDict["retCode"];
            return true;
        }

        private static RequestResultRaw Error(RequestResultCode code, string errorMsg)
        {
            Logger.DTError($"GetHtmlValueForElementsHandler: returning {code.ToString()} because {errorMsg}");
            var errorResult = new Dictionary<string, object> { { "retCode", 0 }, { "htmlValues", new List<int>() } };
            return new RequestResultRaw(code, errorResult);
        }
    }
}
