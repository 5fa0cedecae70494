// Input {left, top, right, bottom} on the screen and position data: the words whose centers lie in the rectangle, in page order.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    var topLeft = ctx.ScreenToClientPoint(input, input.left, input.top);
    var bottomRight = ctx.ScreenToClientPoint(input, input.right, input.bottom);
    var words = [];
    ctx.WalkWords(document, function(node, start, end, r) {
        var x = (r.left + r.right) / 2, y = (r.top + r.bottom) / 2;
        if (x >= topLeft.x && x <= bottomRight.x && y >= topLeft.y && y <= bottomRight.y) {
            words.push(node.nodeValue.substring(start, end));
        }
    });
    sendResponse(ctx.Success({ text: words.join(' ') }));
};
