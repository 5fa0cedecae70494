// Input {customId, attrName}: the attribute's value.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        return ctx.Success({ attrValue: ctx.GetAttributeValue(e, input.attrName) });
    }, { attrValue: '' });
};
