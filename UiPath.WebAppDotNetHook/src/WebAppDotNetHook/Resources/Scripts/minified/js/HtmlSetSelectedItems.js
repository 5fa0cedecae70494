// Input {customId, items}: chooses the options of a select whose text or value is listed (the first one only in a single select) and fires input and change; fails when an item has no option.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        if (ctx.GetTag(e) !== 'select') {
            return ctx.Failure();
        }
        var items = e.multiple ? input.items : input.items.slice(0, 1);
        var options = Array.prototype.slice.call(e.options);
        var found = items.every(function(item) {
            return options.some(function(o) { return ctx.GetText(o) === item || o.value === item; });
        });
        options.forEach(function(o) {
            o.selected = items.indexOf(ctx.GetText(o)) >= 0 || items.indexOf(o.value) >= 0;
        });
        e.dispatchEvent(new Event('input', { bubbles: true }));
        e.dispatchEvent(new Event('change', { bubbles: true }));
        return found ? ctx.Success() : ctx.Failure();
    });
};
