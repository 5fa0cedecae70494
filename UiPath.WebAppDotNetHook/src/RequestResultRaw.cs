/*
 * Carries a request's status code together with an optional payload. Handlers fill the payload
 * with a result dictionary, and script calls fill it with a JSON string that callers cast and
 * parse.
 */
namespace UiPath.WebAppDotNetHook
{
    /// <summary>
    /// This is a similar approach to the BrowserScriptManager and other managers in the codebase
    /// where the underlying size of this struct allows it to be stack allocated on C# and the
    /// bytes passed down to the C++ module.
    /// </summary>
    internal struct RequestResultRaw
    {
        public readonly RequestResultCode Status;
        public readonly object Data;

        /// <summary>
        /// Status-only results leave Data null, so callers must check Status before reading Data.
        /// </summary>
        public RequestResultRaw(RequestResultCode status)
        {
            Status = status;
            Data = null;
        }

        public RequestResultRaw(RequestResultCode status, object data)
        {
            Status = status;
            Data = data;
        }
    }
}
