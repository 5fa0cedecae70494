/*
 * Lists the outcomes a browser request can report: success, generic failure, input JSON errors,
 * browser property errors and script evaluation errors.
 */
namespace UiPath.WebAppDotNetHook
{
    public enum RequestResultCode
    {
        /// <summary>
        /// Invalid is zero, so a default or uninitialized value never reads as Success.
        /// </summary>
        Invalid = 0,
        Success,
        Fail,
        InputErrorJsonParse,
        InputErrorFieldMissing,
        InputErrorMessageIdNotImplemented,
        CouldNotFindBrowser,
        BrowserPropertyMissingPropertyInfo,
        BrowserPropertyIncorrectValueType,
        BrowserPropertyErrorAccessingValue,
        ScriptBrowserPositionDataFailed,
        ScriptEvalMethodNotFound,
        ScriptEvalMethodNoDefaultParameters,
        ScriptEvalMethodFailed,
        ScriptEvalTimeout,
        ScriptToExecuteIsInvalid,
        UtilityScriptsSetupFailed,
        ScriptEvalResultIsNotATask,
        ScriptResultDoesNotHaveExpectedFormat,
        CouldNotExtractScriptResultFromTask,
        ScriptExecutionFailed,
        InvalidScriptResultJson,

        /// <summary>
        /// Count sits after the last code, so its value equals the number of codes before it.
        /// </summary>
        Count
    }
}
