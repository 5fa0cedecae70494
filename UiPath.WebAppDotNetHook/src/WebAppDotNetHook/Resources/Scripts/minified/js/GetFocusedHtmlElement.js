// Input {}: the focused element; fails when no element has the focus.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    var e = ctx.GetActiveElement();
    var focused = e && e !== e.ownerDocument.body && e !== e.ownerDocument.documentElement;
    sendResponse(focused ? ctx.Success({ customId: ctx.GetCustomId(e), tag: ctx.GetTag(e) }) : ctx.Failure({ customId: '' }));
};
