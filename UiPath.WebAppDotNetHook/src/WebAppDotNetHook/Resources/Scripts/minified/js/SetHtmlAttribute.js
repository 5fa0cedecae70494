// Input {customId, attrName, attrValue}: sets the attribute (value and checked as the field's state).
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        var name = String(input.attrName).toLowerCase();
        if (name === 'value') {
            e.value = input.attrValue;
        } else if (name === 'checked') {
            e.checked = input.attrValue === true || input.attrValue === '1' || input.attrValue === 'true';
        } else {
            e.setAttribute(input.attrName, input.attrValue);
        }
        return ctx.Success();
    });
};
