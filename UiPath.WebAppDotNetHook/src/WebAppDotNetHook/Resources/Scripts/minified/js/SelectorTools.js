WrapInGlobalContext(function() {
    var ctx = this;
    // Attributes a selector names an element by, in order of preference.
    ctx.SelectorAttributeNames = ['tag', 'id', 'name', 'type', 'class', 'aaname', 'title', 'href', 'src', 'alt', 'parentid'];
    // The selector attributes that have a value for the element.
    ctx.GetSelectorAttributes = function(e) {
        var attributes = {};
        ctx.SelectorAttributeNames.forEach(function(name) {
            var value = ctx.GetAttributeValue(e, name);
            if (value !== '') {
                attributes[name] = value;
            }
        });
        return attributes;
    };
});
