// Input {attrMap, noInjectionValues}: whether the page matches every attribute (wildcards allowed), with the score of the attributes (1 matched, 0 not); noInjectionValues holds values the host already read.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    var known = input.noInjectionValues || {};
    var scores = Object.keys(input.attrMap).map(function(name) {
        var value = known.hasOwnProperty(name) ? known[name] : ctx.GetAttributeValue(document, name);
        return ctx.WildcardMatch(input.attrMap[name], value) ? 1 : 0;
    });
    var sum = scores.reduce(function(a, b) { return a + b; }, 0);
    var count = scores.length;
    sendResponse({
        isMatch: sum === count ? N_TRUE : N_FALSE,
        matchingScore: { max: Math.max.apply(null, scores), min: Math.min.apply(null, scores), average: count ? sum / count : 0, sum: sum, count: count }
    });
};
