// Input {customId, button (0 left, 1 middle, 2 right), clickType ('single', 'double')} and position data: clicks the element.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        ctx.Click(e, input);
        return ctx.Success();
    });
};
