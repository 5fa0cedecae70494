WrapInGlobalContext(function() {
    var ctx = this;
    // Deepest element at a client point, inside open shadow roots and the frames the page may reach.
    ctx.ElementFromPoint = function(x, y) {
        var e = document.elementFromPoint(x, y);
        while (e) {
            var inner = null;
            if (e.shadowRoot) {
                inner = e.shadowRoot.elementFromPoint(x, y);
            } else if (e.tagName === 'IFRAME' || e.tagName === 'FRAME') {
                var r = e.getBoundingClientRect();
                try {
                    x -= r.left + e.clientLeft;
                    y -= r.top + e.clientTop;
                    inner = e.contentDocument && e.contentDocument.elementFromPoint(x, y);
                } catch (err) {
                    // another origin
                }
            }
            if (!inner || inner === e) {
                break;
            }
            e = inner;
        }
        return e;
    };
    // Focused element, inside open shadow roots and the frames the page may reach.
    ctx.GetActiveElement = function() {
        var e = document.activeElement;
        while (e) {
            var inner = null;
            try {
                inner = e.shadowRoot ? e.shadowRoot.activeElement : (e.contentDocument ? e.contentDocument.activeElement : null);
            } catch (err) {
                // another origin
            }
            if (!inner) {
                break;
            }
            e = inner;
        }
        return e;
    };
});
