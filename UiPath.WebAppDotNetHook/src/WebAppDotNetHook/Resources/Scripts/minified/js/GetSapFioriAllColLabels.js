// Input {customId}: the column labels of the table or grid the element is or is inside of.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        var labels = ctx.GetColumnLabels(e);
        return labels ? ctx.Success({ labels: labels }) : ctx.Failure({ labels: [] });
    }, { labels: [] });
};
