// Input {customId, attrName}: the attribute's value for each child of the element (such as the options of a select).
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        var values = Array.prototype.map.call(e.nodeType === 9 ? [e.documentElement] : e.children, function(child) {
            return ctx.GetAttributeValue(child, input.attrName);
        });
        return ctx.Success({ values: values });
    }, { values: [] });
};
