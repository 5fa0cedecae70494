WrapInGlobalContext(function() {
    var ctx = this;
    // Offset of a frame's document in the page, through the nested frames the page may reach.
    ctx.GetFrameOffset = function(doc) {
        var offset = { x: 0, y: 0 };
        for (var win = doc.defaultView; win && win !== window && win.frameElement; win = win.parent) {
            var frame = win.frameElement;
            var r = frame.getBoundingClientRect();
            offset.x += r.left + frame.clientLeft;
            offset.y += r.top + frame.clientTop;
        }
        return offset;
    };
});
