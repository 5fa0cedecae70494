WrapInGlobalContext(function() {
    var ctx = this;
    // Answers a request about the element of input.customId with fn(element); an unknown element or an error
    // answers a failure with failFields.
    ctx.ElementRequest = function(input, sendResponse, fn, failFields) {
        var e = ctx.GetElement(String(input.customId === undefined ? '' : input.customId));
        if (e === null) {
            ctx.Trace('no element with customId ' + input.customId);
            sendResponse(ctx.Failure(failFields));
            return;
        }
        try {
            sendResponse(fn(e));
        } catch (err) {
            ctx.Trace('request failed: ' + err);
            sendResponse(ctx.Failure(failFields));
        }
    };
});
