WrapInGlobalContext(function() {
    var ctx = this;
    ctx.MatchesAttributes = function(e, attrMap) {
        for (var name in attrMap) {
            if (!ctx.WildcardMatch(attrMap[name], ctx.GetAttributeValue(e, name))) {
                return false;
            }
        }
        return true;
    };
    // Elements under root (the document: also its frames' documents) with the tag ('' any) whose attributes match
    // attrMap, in document order, at most maxElems (0: all).
    ctx.CollectElements = function(root, tag, attrMap, maxElems) {
        var roots = root.nodeType === 9 ? ctx.GetDocuments() : [root];
        var found = [];
        for (var i = 0; i < roots.length; ++i) {
            var all = roots[i].querySelectorAll(tag || '*');
            for (var j = 0; j < all.length; ++j) {
                if (ctx.MatchesAttributes(all[j], attrMap || {})) {
                    found.push(all[j]);
                    if (maxElems > 0 && found.length >= maxElems) {
                        return found;
                    }
                }
            }
        }
        return found;
    };
});
