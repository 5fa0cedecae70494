// Input {customId}: whether the element is disabled (itself, by a disabled fieldset, or by aria-disabled).
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        var disabled = e.nodeType === 1 && (e.matches(':disabled') || e.getAttribute('aria-disabled') === 'true');
        return ctx.Success({ isDisabled: disabled ? N_TRUE : N_FALSE });
    });
};
