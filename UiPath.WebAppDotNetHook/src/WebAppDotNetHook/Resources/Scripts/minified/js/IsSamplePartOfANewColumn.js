// Input {customId (the sample), columnIds (a sample of each column found so far)}: whether the sample lies in a table column none of them is in.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    ctx.ElementRequest(input, sendResponse, function(e) {
        var column = ctx.GetColumnIndex(e);
        var table = ctx.GetTable(e);
        var isNew = column >= 0 && (input.columnIds || []).every(function(id) {
            var other = ctx.GetElement(String(id));
            return !other || ctx.GetTable(other) !== table || ctx.GetColumnIndex(other) !== column;
        });
        return ctx.Success({ isNewColumn: isNew ? N_TRUE : N_FALSE });
    });
};
