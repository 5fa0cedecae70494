// Input {customId}: the element's ancestors, its parent first, each with customId and tag.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        var ancestors = [];
        for (var p = e.parentElement; p; p = p.parentElement) {
            ancestors.push({ customId: ctx.GetCustomId(p), tag: ctx.GetTag(p) });
        }
        return ctx.Success({ ancestors: ancestors });
    }, { ancestors: [] });
};
