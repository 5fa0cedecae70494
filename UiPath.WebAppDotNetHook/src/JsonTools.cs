using System;
using System.Collections.Generic;
using UiPath.ManagedDotNetHook;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UiPath.WebAppDotNetHook
{
    static class JsonTools
    {
        /// <summary>
        /// Helper to convert a json string to a C# Object
        /// 
        /// This gets us JObject, JArray, and primitive types as proper objects
        /// (e.g. instead of just Dict[]/[] we have JObject and JArray with ToString() capability).
        /// </summary>
        /// <param name="json"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static bool JsonToObject(string json, out object obj)
        {
            obj = null;
            // Null input counts as success with a null object, unlike a parse failure, which
            // returns false.
            if (json == null)
            {
                return true;
            }

            try
            {
                // Untyped parsing gives JObject, JArray or primitives. Integers come out as long
                // and fractions as double.
                obj = JsonConvert.DeserializeObject(json);
            }
            catch (Exception ex)
            {
                Logger.DTError($"{nameof(JsonToObject)} failed - exception: {ex.Message}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Helper to convert a json string to a dictionary
        /// 
        /// Because of nested JSON optimizations make sure to wrap the serializer and catch on error.
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static Dictionary<string, object> JsonToDict(string json)
        {
            // Null input and parse failure both return null, so callers cannot tell them apart.
            if (json == null)
            {
                return null;
            }

            try
            {
                // Nested values stay JObject/JArray and integers become long. The JSON text "null"
                // also yields a null dictionary.
                return JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            }
            catch (Exception ex)
            {
                Logger.DTError($"{nameof(JsonToDict)} failed - exception: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Converts anything to a json representation.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="json"></param>
        /// <returns></returns>
        public static bool ObjectToJson(object obj, out string json)
        {
            // A null object gives an empty string and true, not the text "null".
            json = "";
            if (obj == null)
            {
                return true;
            }

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch (Exception ex)
            {
                Logger.DTError($"{nameof(ObjectToJson)} failed - exception: {ex.Message}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Helper to extract a specific value of type integer
        /// </summary>
        /// <param name="inputJson"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static RequestResultCode ExtractInteger(string inputJson, string name, out int value)
        {
            value = 0;
            return ExtractInteger(JsonToDict(inputJson), name, out value);
        }

        public static RequestResultCode ExtractInteger(Dictionary<string, object> jsonDict, string name, out int value)
        {
            // value stays 0 on every failure path.
            value = 0;
            try
            {
                if (jsonDict == null)
                {
                    Logger.DTError($"{nameof(ExtractInteger)} failed - input jsonDict is null.");
                    return RequestResultCode.InputErrorJsonParse;
                }

                // Accepts int as well as long, the type Newtonsoft produces. Strings, booleans and
                // fractions are reported as missing.
                if (!jsonDict.TryGetValue(name, out var objVal) || objVal == null || !(objVal is int || objVal is long))
                {
                    Logger.DTError($"{nameof(ExtractInteger)} failed - target={name} missing from request.");
                    return RequestResultCode.InputErrorFieldMissing;
                }

                // Throws when the long exceeds int range, e.g. 3000000000. That is caught below
                // and reported as InputErrorJsonParse.
                value = Convert.ToInt32(objVal);
            }
            catch (Exception ex)
            {
                Logger.DTError($"{nameof(ExtractInteger)} failed. Exception: {ex.Message}");
                return RequestResultCode.InputErrorJsonParse;
            }

            return RequestResultCode.Success;
        }

        /// <summary>
        /// Helper to extract a specific value of type object
        /// </summary>
        /// <param name="inputJson"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static RequestResultCode ExtractObject(string inputJson, string name, out JObject value)
        {
            value = null;
            return ExtractObject(JsonToDict(inputJson), name, out value);
        }

        public static RequestResultCode ExtractObject(Dictionary<string, object> jsonDict, string name, out JObject value)
        {
            // value stays null on every failure path.
            value = null;
            try
            {
                if (jsonDict == null)
                {
                    Logger.DTError($"{nameof(ExtractObject)} failed - input jsonDict is null.");
                    return RequestResultCode.InputErrorJsonParse;
                }

                // Only a JSON object is accepted. Arrays or primitives under the key are reported
                // as missing.
                if (!jsonDict.TryGetValue(name, out var objVal) || objVal == null || !(objVal is JObject))
                {
                    Logger.DTError($"{nameof(ExtractObject)} failed - target={name} missing from request.");
                    return RequestResultCode.InputErrorFieldMissing;
                }

                value = objVal as JObject;
            }
            catch (Exception ex)
            {
                Logger.DTError($"{nameof(ExtractObject)} failed. Exception: {ex.Message}");
                return RequestResultCode.InputErrorJsonParse;
            }

            return RequestResultCode.Success;
        }
    }
}
