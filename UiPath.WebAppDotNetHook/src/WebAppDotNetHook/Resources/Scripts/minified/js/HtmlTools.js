WrapInGlobalContext(function() {
    var ctx = this;
    ctx.GetTag = function(e) {
        return e.nodeType === 9 ? 'document' : e.tagName.toLowerCase();
    };
    // Rectangle in the page's client coordinates (whole pixels); the document's is the viewport.
    ctx.GetClientRect = function(e) {
        if (e.nodeType === 9) {
            return { left: 0, top: 0, right: window.innerWidth, bottom: window.innerHeight };
        }
        var r = e.getBoundingClientRect();
        var offset = ctx.GetFrameOffset(e.ownerDocument);
        return {
            left: Math.round(r.left + offset.x), top: Math.round(r.top + offset.y),
            right: Math.round(r.right + offset.x), bottom: Math.round(r.bottom + offset.y)
        };
    };
    // Value of an element: a field's value, a select's chosen text, else its rendered text (fullText: all its text).
    ctx.GetValue = function(e, fullText) {
        if (e.nodeType === 9) {
            e = e.documentElement;
        }
        var tag = ctx.GetTag(e);
        if (tag === 'select') {
            return ctx.GetSelectedItems(e).join(', ');
        }
        if (tag === 'input' || tag === 'textarea') {
            return e.value;
        }
        return fullText ? e.textContent : ctx.GetText(e);
    };
    ctx.GetSelectedItems = function(select) {
        return Array.prototype.filter.call(select.options, function(o) { return o.selected; }).map(ctx.GetText);
    };
});
