// Input {customId}: the element's HTML attributes and their values.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        var attributes = {};
        Array.prototype.forEach.call(e.nodeType === 9 ? e.documentElement.attributes : e.attributes, function(a) {
            attributes[a.name] = a.value;
        });
        return ctx.Success({ attributes: attributes });
    }, { attributes: {} });
};
