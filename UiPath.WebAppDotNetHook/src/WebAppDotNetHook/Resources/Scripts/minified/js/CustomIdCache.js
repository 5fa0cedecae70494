WrapInGlobalContext(function() {
    var ctx = this;
    // Elements are named by customId strings, given out in the order elements are first named; "" is the document.
    var nextId = 1;
    var ids = new Map();
    var elements = {};
    ctx.GetCustomId = function(e) {
        if (!e || e.nodeType === 9) {
            return '';
        }
        var id = ids.get(e);
        if (id === undefined) {
            id = String(nextId++);
            ids.set(e, id);
            elements[id] = e;
        }
        return id;
    };
    // The element of a customId; null when unknown or no longer in the page.
    ctx.GetElement = function(customId) {
        if (customId === '') {
            return document;
        }
        var e = elements[customId];
        return e && e.isConnected ? e : null;
    };
});
