// Closes every injected script: the request's function is not kept.
var uipathContext = window['g_uipath_cefSharp_' + g_cefSharpScriptsVersion];
if (uipathContext) {
    uipathContext.InjectedFunction = null;
}
