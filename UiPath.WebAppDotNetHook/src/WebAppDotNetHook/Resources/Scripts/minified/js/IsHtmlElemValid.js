// Input {customId}: whether the element is still in the page.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    sendResponse(ctx.Success({ isValid: ctx.GetElement(String(input.customId)) !== null ? N_TRUE : N_FALSE }));
};
