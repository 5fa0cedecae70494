// Input {customId, eventName}: fires the event on the element (mouse, keyboard or focus events as such).
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        var name = String(input.eventName);
        var init = { bubbles: name !== 'focus' && name !== 'blur', cancelable: true };
        var event = /^(mouse|click$|dblclick$|contextmenu$)/.test(name) ? new MouseEvent(name, init)
            : /^key/.test(name) ? new KeyboardEvent(name, init)
            : /^(focus|blur)/.test(name) ? new FocusEvent(name, init)
            : new Event(name, init);
        e.dispatchEvent(event);
        return ctx.Success();
    });
};
