// Input {customId}: whether the element is shown.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        return ctx.Success({ isVisible: ctx.IsVisible(e) ? N_TRUE : N_FALSE });
    });
};
