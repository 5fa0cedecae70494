// Input {customId, text, append}: types the text into the element.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        ctx.TypeText(e, String(input.text), input.append);
        return ctx.Success({ value: ctx.GetValue(e, true) });
    });
};
