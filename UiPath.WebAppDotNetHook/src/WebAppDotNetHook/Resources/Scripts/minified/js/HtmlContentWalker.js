WrapInGlobalContext(function() {
    var ctx = this;
    // Calls fn(textNode, start, end, clientRect) for each word (run of non-blank characters) of the visible text
    // under root; fn returning false stops the walk.
    ctx.WalkWords = function(root, fn) {
        var doc = root.nodeType === 9 ? root : root.ownerDocument;
        var walker = doc.createTreeWalker(root.nodeType === 9 ? root.body : root, NodeFilter.SHOW_TEXT);
        var range = doc.createRange();
        var offset = ctx.GetFrameOffset(doc);
        for (var node = walker.nextNode(); node; node = walker.nextNode()) {
            var words = /\S+/g;
            for (var m = words.exec(node.nodeValue); m; m = words.exec(node.nodeValue)) {
                range.setStart(node, m.index);
                range.setEnd(node, m.index + m[0].length);
                var r = range.getBoundingClientRect();
                if (r.width > 0 && fn(node, m.index, m.index + m[0].length,
                        { left: r.left + offset.x, top: r.top + offset.y, right: r.right + offset.x, bottom: r.bottom + offset.y }) === false) {
                    return;
                }
            }
        }
    };
    // Client rectangle of characters start..end of a text node.
    ctx.GetTextRect = function(node, start, end) {
        var range = node.ownerDocument.createRange();
        range.setStart(node, start);
        range.setEnd(node, end);
        var r = range.getBoundingClientRect();
        var offset = ctx.GetFrameOffset(node.ownerDocument);
        return { left: r.left + offset.x, top: r.top + offset.y, right: r.right + offset.x, bottom: r.bottom + offset.y };
    };
});
