WrapInGlobalContext(function() {
    var ctx = this;
    // Accessible name: aria-labelledby, aria-label, a field's label, alt, title, placeholder, else the text.
    ctx.GetAaName = function(e) {
        var labelledBy = e.getAttribute('aria-labelledby');
        if (labelledBy) {
            return labelledBy.split(/\s+/).map(function(id) {
                var label = e.ownerDocument.getElementById(id);
                return label ? ctx.GetText(label) : '';
            }).join(' ').trim();
        }
        var name = e.getAttribute('aria-label');
        if (!name && e.labels && e.labels.length) {
            name = ctx.GetText(e.labels[0]);
        }
        name = name || ctx.GetSalesForceLabel(e) || e.getAttribute('alt') || e.getAttribute('title') || e.getAttribute('placeholder');
        if (!name && ['input', 'select', 'textarea'].indexOf(ctx.GetTag(e)) < 0) {
            name = ctx.GetText(e);
        }
        return (name || '').trim();
    };
});
