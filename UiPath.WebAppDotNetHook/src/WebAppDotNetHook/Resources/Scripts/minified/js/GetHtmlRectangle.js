// Input {customId, scrollIntoView, useClientCoordinates} and position data: the element's rectangle on the screen (in the page with useClientCoordinates); the document's is the page's client area.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        if (input.scrollIntoView && e.nodeType === 1) {
            e.scrollIntoView({ block: 'center' });
        }
        var r = ctx.GetClientRect(e);
        if (!input.useClientCoordinates) {
            r = ctx.ClientToScreenRect(input, r);
        }
        return ctx.Success({ left: r.left, top: r.top, right: r.right, bottom: r.bottom });
    }, { left: 0, top: 0, right: 0, bottom: 0 });
};
