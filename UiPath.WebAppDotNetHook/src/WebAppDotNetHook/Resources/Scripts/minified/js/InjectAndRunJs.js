// Input {customId, jsCode, input}: calls the function jsCode (text of "function(element, input) {...}") with the element and input; its return value as text.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        try {
            var fn = (0, eval)('(' + input.jsCode + ')');
            var output = fn(e, input.input);
            return ctx.Success({ output: output === undefined || output === null ? '' : String(output) });
        } catch (err) {
            return ctx.Failure({ error: String(err) });
        }
    });
};
