WrapInGlobalContext(function() {
    var ctx = this;
    // The table an element is, or is inside of (the page's first table for the document).
    ctx.GetTable = function(e) {
        return e.nodeType === 9 ? e.querySelector('table') : e.closest('table');
    };
    // Rows of a table as lists of cell texts, header rows included, at most maxRows (0: all).
    ctx.ExtractRows = function(table, maxRows) {
        var rows = [];
        for (var i = 0; i < table.rows.length && (!maxRows || rows.length < maxRows); ++i) {
            rows.push(Array.prototype.map.call(table.rows[i].cells, ctx.GetText));
        }
        return rows;
    };
    // Column of the table cell an element is in; -1 outside cells.
    ctx.GetColumnIndex = function(e) {
        var cell = e.nodeType === 1 ? e.closest('td, th') : null;
        return cell ? cell.cellIndex : -1;
    };
});
