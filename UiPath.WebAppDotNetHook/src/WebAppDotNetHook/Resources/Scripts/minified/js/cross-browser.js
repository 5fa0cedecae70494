WrapInGlobalContext(function() {
    var ctx = this;
    // Rendered text of an element (its text content where innerText does not exist).
    ctx.GetText = function(e) {
        var text = e.innerText !== undefined ? e.innerText : e.textContent;
        return (text || '').trim();
    };
    ctx.GetStyle = function(e) {
        return e.ownerDocument.defaultView.getComputedStyle(e);
    };
});
