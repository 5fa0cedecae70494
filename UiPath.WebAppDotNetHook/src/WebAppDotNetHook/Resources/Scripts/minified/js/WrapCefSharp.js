// Opens every injected script: the page-wide context of this script version, created on first use.
var GetGlobalContext = function() {
    var name = 'g_uipath_cefSharp_' + g_cefSharpScriptsVersion;
    if (typeof window[name] === 'undefined') {
        window[name] = {};
    }
    return window[name];
};
var WrapInGlobalContext = function(fn) {
    return fn.call(GetGlobalContext());
};
