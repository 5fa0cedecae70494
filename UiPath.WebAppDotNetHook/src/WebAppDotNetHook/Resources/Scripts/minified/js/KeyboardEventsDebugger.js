WrapInGlobalContext(function() {
    var ctx = this;
    // Traces each key the scripts send.
    ctx.DebugKeyboardEvent = function(e, type, key) {
        ctx.Trace(type + ' "' + key + '" on ' + ctx.GetTag(e) + (e.id ? '#' + e.id : ''));
    };
});
