WrapInGlobalContext(function() {
    var ctx = this;
    // Value of an attribute as requests and selectors name it: the computed ones below, else the HTML attribute,
    // else a plain property of that name; "" when there is none.
    ctx.GetAttributeValue = function(e, name) {
        name = String(name).toLowerCase();
        if (e.nodeType === 9) {
            if (name === 'title' || name === 'pagetitle') {
                return e.title;
            }
            if (name === 'url') {
                return e.location.href;
            }
            if (name === 'readystate') {
                return e.readyState === 'complete' ? '1' : '0';
            }
            e = e.documentElement;
        }
        switch (name) {
            case 'tag': return ctx.GetTag(e);
            case 'innertext': return ctx.GetText(e);
            case 'innerhtml': return e.innerHTML;
            case 'outerhtml': return e.outerHTML;
            case 'aaname': return ctx.GetAaName(e);
            case 'checked': return e.checked ? '1' : '0';
            case 'value': return ctx.GetValue(e, false);
            case 'selecteditems': return ctx.GetTag(e) === 'select' ? ctx.GetSelectedItems(e).join(', ') : '';
            case 'visibility': return ctx.IsVisible(e) ? '1' : '0';
            case 'parentid':
                for (var p = e.parentElement; p; p = p.parentElement) {
                    if (p.id) {
                        return p.id;
                    }
                }
                return '';
        }
        var value = e.getAttribute(name);
        if (value === null && e[name] !== undefined && e[name] !== null && typeof e[name] !== 'object' && typeof e[name] !== 'function') {
            value = e[name];
        }
        return value === null || value === undefined ? '' : String(value);
    };
});
