WrapInGlobalContext(function() {
    var ctx = this;
    // Names of a table's columns: the cells of its header row (thead, else the first row).
    ctx.GetColumnNames = function(table) {
        var header = table.tHead && table.tHead.rows.length ? table.tHead.rows[0] : table.rows[0];
        return header ? Array.prototype.map.call(header.cells, ctx.GetText) : [];
    };
});
