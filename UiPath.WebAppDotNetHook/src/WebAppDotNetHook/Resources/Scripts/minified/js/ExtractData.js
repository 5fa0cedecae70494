// Input {customId, maxRows}: the rows of the table the element is or is inside of, as cell texts.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        var table = ctx.GetTable(e);
        return table ? ctx.Success({ rows: ctx.ExtractRows(table, input.maxRows) }) : ctx.Failure({ rows: [] });
    }, { rows: [] });
};
