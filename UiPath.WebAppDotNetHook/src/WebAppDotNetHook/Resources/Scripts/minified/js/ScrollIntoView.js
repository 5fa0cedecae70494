// Input {customId}: scrolls the element to the middle of the view.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        (e.nodeType === 9 ? e.documentElement : e).scrollIntoView({ block: 'center' });
        return ctx.Success();
    });
};
