// Input {x, y} on the screen and position data: the element there.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    var pt = ctx.ScreenToClientPoint(input, input.x, input.y);
    var e = ctx.ElementFromPoint(pt.x, pt.y);
    sendResponse(e ? ctx.Success({ customId: ctx.GetCustomId(e), tag: ctx.GetTag(e) }) : ctx.Failure({ customId: '' }));
};
