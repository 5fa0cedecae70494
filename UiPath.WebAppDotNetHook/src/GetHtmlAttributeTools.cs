/*
 * Builds the JSON input for the GetHtmlAttribute script and reads back its attribute value and
 * return code. Both the readiness check and the bulk attribute handler use it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace UiPath.WebAppDotNetHook
{
    static class GetHtmlAttributeTools
    {
        /// <summary>
        /// Generates the argument to send to GetHtmlAttribute handler. Uses Json Converter to
        /// make sure no bad inputs.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string ToGetHtmlAttributeInput(string id, string attrName)
        {
            // Serializing a dictionary, instead of formatting a string, keeps ids or names that
            // contain quotes valid JSON.
            JsonTools.ObjectToJson(new Dictionary<string, object> { { "customId", id }, { "attrName", attrName } }, out var json);
            return json;
        }

        public static bool ExtractGetHtmlAttributeResult(string outputJson, out string value, out long retCode)
        {
            value = "";
            retCode = -1;

            var resDict = JsonTools.JsonToDict(outputJson);
            // retCode must be a long because Json.NET reads JSON integers into Dictionary<string,
            // object> as Int64. When this returns false, the outputs keep "" and -1.
            if (resDict == null || !resDict.ContainsKey("attrValue") || !resDict.ContainsKey("retCode") || !(resDict["attrValue"] is string) || !(resDict["retCode"] is long))
            {
                return false;
            }

            value = resDict["attrValue"] as string;
            retCode = (long)resDict["retCode"];
            return true;
        }
    }
}
