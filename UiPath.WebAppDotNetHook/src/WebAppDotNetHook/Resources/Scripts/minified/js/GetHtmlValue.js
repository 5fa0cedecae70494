// Input {customId, getFullText}: the element's value (a field's value, a select's chosen text, else its text).
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        return ctx.Success({ value: ctx.GetValue(e, input.getFullText) });
    }, { value: '' });
};
