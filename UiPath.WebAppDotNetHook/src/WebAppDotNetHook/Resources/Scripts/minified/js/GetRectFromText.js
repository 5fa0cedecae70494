// Input {customId, text} and position data: the screen rectangle of the first occurrence of the text in the element.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        var root = e.nodeType === 9 ? e.body : e;
        var walker = root.ownerDocument.createTreeWalker(root, NodeFilter.SHOW_TEXT);
        for (var node = walker.nextNode(); node; node = walker.nextNode()) {
            var at = node.nodeValue.indexOf(input.text);
            if (at >= 0 && input.text.length > 0) {
                var r = ctx.ClientToScreenRect(input, ctx.GetTextRect(node, at, at + input.text.length));
                return ctx.Success({ left: r.left, top: r.top, right: r.right, bottom: r.bottom });
            }
        }
        return ctx.Failure();
    });
};
