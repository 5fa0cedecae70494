// Input {customId, check (1 checked, 0 not)} and position data: clicks a checkbox or radio button whose state differs.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        if (e.type !== 'checkbox' && e.type !== 'radio') {
            return ctx.Failure();
        }
        if (e.checked !== !!input.check) {
            ctx.Click(e, input);
        }
        return e.checked === !!input.check ? ctx.Success() : ctx.Failure();
    });
};
