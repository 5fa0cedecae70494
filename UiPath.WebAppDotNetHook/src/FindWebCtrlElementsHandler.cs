/*
 * Returns GetHtmlCollectionById matches with their positions shifted by the document's own offset.
 * Handle first runs GetHtmlRectangle on the document, then passes the caller's JSON unchanged to
 * GetHtmlCollectionById. It adds the document's left and top to each match's position before
 * returning the parsed dictionary. Any failed step goes through Error, which logs the reason and
 * returns an empty results list with retCode 0.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.ManagedDotNetHook;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UiPath.WebAppDotNetHook
{
    internal static class FindWebCtrlElementsHandler
    {
        /// <summary>
        /// FindWebCtrlElements
        ///
        /// Does a call to GetHtmlRectangle with customId="" to find the (x,y) of the document (top, left). Then does a call to
        /// GetHtmlCollectionById. Merges the offset of the document with the positioning of the matches.
        /// </summary>
        /// <param name="browser"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static async Task<RequestResultRaw> Handle(IBrowser browser, InputMessage msg)
        {
            // get offsets from document
            var offsetsResult = await browser.Handle(new ScriptRequest("GetHtmlRectangle", true), new BaseScriptInputs { InputJson = "{ customId : \"\", scrollIntoView : 0, useClientCoordinates : 0 }" });
            var offsetsDict = JsonTools.JsonToDict(offsetsResult.Data as string);
            // The offset step needs a successful script status, a positive retCode, and integer
            // left and top values; otherwise the collection call is never made.
            if (offsetsResult.Status != RequestResultCode.Success || offsetsDict == null || 
                JsonTools.ExtractInteger(offsetsDict, "retCode", out var offsetsRetCode) != RequestResultCode.Success || offsetsRetCode <= 0 ||
                JsonTools.ExtractInteger(offsetsDict, "left", out var offsetX) != RequestResultCode.Success ||
                JsonTools.ExtractInteger(offsetsDict, "top", out var offsetY) != RequestResultCode.Success
                )
            {
                return Error(offsetsResult.Status, "could not extract valid offsetX & offsetY.");
            }

            // do the original call
            var collectionResult = await browser.Handle(new ScriptRequest("GetHtmlCollectionById", true), new BaseScriptInputs { InputJson = msg.InputJson, Timeout = null });
            var resultDict = JsonTools.JsonToDict(collectionResult.Data as string);
            // results must be a JSON array for the merge loop below. A missing or non-array value,
            // or a retCode of zero or less, ends with the error payload.
            if (collectionResult.Status != RequestResultCode.Success || resultDict == null ||
                JsonTools.ExtractInteger(resultDict, "retCode", out var retCode) != RequestResultCode.Success || retCode <= 0 || 
                !resultDict.ContainsKey("results") || !(resultDict["results"] is JArray))
            {
                return Error(collectionResult.Status, "could not parse result json.");
            }

            // merge offsets
            try
            {
                // The JArray is edited in place, so resultDict itself carries the shifted
                // positions. Entries without m_position, or whose m_position does not hold exactly
                // four items, are left unchanged.
                foreach (var res in resultDict["results"] as JArray)
                {
                    if (res is JObject obj && obj.ContainsKey("m_position"))
                    {
                        var pos = obj["m_position"] as JArray;
                        if (pos != null && pos.Count == 4)
                        {
                            // Even slots take the horizontal offset and odd slots the vertical
                            // one. With left 10, top 20 and a position of [5, 5, 50, 30], the
                            // stored value becomes [15, 25, 60, 50].
                            pos[0] = pos[0].Value<int>() + offsetX;
                            pos[1] = pos[1].Value<int>() + offsetY;
                            pos[2] = pos[2].Value<int>() + offsetX;
                            pos[3] = pos[3].Value<int>() + offsetY;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Value<int>() throws when an item can't be read as an integer, and the exception
                // message then becomes the logged reason.
                return Error(offsetsResult.Status, ex.Message);
            }

            return new RequestResultRaw(RequestResultCode.Success, resultDict);
        }

        private static RequestResultRaw Error(RequestResultCode code, string errorMsg)
        {
            Logger.DTError($"GetHtmlCollectionByIdHandler: returning {code.ToString()} because {errorMsg}");
            var errorResult = new Dictionary<string, object> { { "results", new List<object>() }, { "retCode", 0 }, { "repeatRequest", "" } };
            return new RequestResultRaw(code, errorResult);
        }
    }
}
