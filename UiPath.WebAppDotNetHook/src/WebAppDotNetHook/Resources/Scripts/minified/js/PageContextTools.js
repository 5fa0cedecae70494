WrapInGlobalContext(function() {
    var ctx = this;
    // Screen position of the page's client area, from the request's position data.
    function origin(input) {
        return {
            x: input.windowLeft + input.pageRenderOfsX,
            y: input.windowTop + input.pageRenderOfsY,
            zoom: input.pageZoomValue || 1
        };
    }
    ctx.ClientToScreenRect = function(input, r) {
        var o = origin(input);
        return {
            left: Math.round(o.x + r.left * o.zoom), top: Math.round(o.y + r.top * o.zoom),
            right: Math.round(o.x + r.right * o.zoom), bottom: Math.round(o.y + r.bottom * o.zoom)
        };
    };
    ctx.ScreenToClientPoint = function(input, x, y) {
        var o = origin(input);
        return { x: (x - o.x) / o.zoom, y: (y - o.y) / o.zoom };
    };
});
