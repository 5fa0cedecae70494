// Input {customId}: texts of the options chosen in a select.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        return ctx.GetTag(e) === 'select' ? ctx.Success({ items: ctx.GetSelectedItems(e) }) : ctx.Failure({ items: [] });
    }, { items: [] });
};
