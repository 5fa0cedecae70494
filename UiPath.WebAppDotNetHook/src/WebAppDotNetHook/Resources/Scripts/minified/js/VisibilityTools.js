WrapInGlobalContext(function() {
    var ctx = this;
    // Shown: the element has a box and is not hidden by visibility or opacity.
    ctx.IsVisible = function(e) {
        if (e.nodeType === 9) {
            return true;
        }
        var r = e.getBoundingClientRect();
        if (r.width <= 0 || r.height <= 0) {
            return false;
        }
        var style = ctx.GetStyle(e);
        return style.visibility === 'visible' && parseFloat(style.opacity) > 0;
    };
});
