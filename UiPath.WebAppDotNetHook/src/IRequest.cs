namespace UiPath.WebAppDotNetHook
{
    /// <summary>
    /// An entry of the request table in RequestHandler: a ScriptRequest, a CallbackRequest or a
    /// CallbackRequestWithBrowser.
    /// </summary>
    internal interface IRequest
    {
    }
}
