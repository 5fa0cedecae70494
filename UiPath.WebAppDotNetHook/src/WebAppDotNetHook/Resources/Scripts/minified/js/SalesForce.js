WrapInGlobalContext(function() {
    var ctx = this;
    // Salesforce Lightning base components (lightning-input, ...) carry their field's label on the component
    // element, outside the shadow root that holds the field.
    ctx.GetSalesForceLabel = function(e) {
        for (var p = e; p; p = p.parentElement || (p.getRootNode && p.getRootNode().host)) {
            if (/^lightning-/i.test(p.tagName) && p.getAttribute('label')) {
                return p.getAttribute('label');
            }
        }
        return '';
    };
});
