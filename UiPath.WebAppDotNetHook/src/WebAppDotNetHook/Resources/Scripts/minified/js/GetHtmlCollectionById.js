// Input {customId (the parent, "" the document), tag, attrMap, maxElems}: the matching elements with their rectangles in the page's client coordinates.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(parent) {
        var results = ctx.CollectElements(parent, input.tag, input.attrMap, input.maxElems).map(function(e) {
            var r = ctx.GetClientRect(e);
            return { m_customId: ctx.GetCustomId(e), m_tag: ctx.GetTag(e), m_position: [r.left, r.top, r.right, r.bottom] };
        });
        return ctx.Success({ results: results });
    }, { results: [] });
};
