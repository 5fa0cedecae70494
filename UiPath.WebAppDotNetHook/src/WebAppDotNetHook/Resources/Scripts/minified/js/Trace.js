WrapInGlobalContext(function() {
    var ctx = this;
    // Writes to the page's console while tracing is on.
    ctx.Trace = function(message) {
        if (ctx.g_traceEnabled === N_TRUE) {
            console.log('[WebAppDotNetHook] ' + message);
        }
    };
});
