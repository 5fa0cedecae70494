// Input {customId}: gives the element the focus.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        e.focus();
        return ctx.GetActiveElement() === e ? ctx.Success() : ctx.Failure();
    });
};
