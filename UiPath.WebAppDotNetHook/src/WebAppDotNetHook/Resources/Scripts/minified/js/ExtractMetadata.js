// Input {customId}: what extraction finds in the table the element is or is inside of: its customId, column names and row count.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        var table = ctx.GetTable(e);
        if (!table) {
            return ctx.Failure();
        }
        return ctx.Success({ metadata: { customId: ctx.GetCustomId(table), columns: ctx.GetColumnNames(table), rowCount: table.rows.length } });
    });
};
