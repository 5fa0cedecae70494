// Input {customId}: 1-based index of the element among the elements of its tag in its document.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        var sameTag = e.ownerDocument.getElementsByTagName(e.tagName);
        return ctx.Success({ index: Array.prototype.indexOf.call(sameTag, e) + 1 });
    }, { index: 0 });
};
