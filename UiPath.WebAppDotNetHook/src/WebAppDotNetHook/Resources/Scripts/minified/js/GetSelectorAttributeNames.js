// Input {customId}: names of the selector attributes that have a value for the element.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        return ctx.Success({ attrNames: Object.keys(ctx.GetSelectorAttributes(e)) });
    }, { attrNames: [] });
};
