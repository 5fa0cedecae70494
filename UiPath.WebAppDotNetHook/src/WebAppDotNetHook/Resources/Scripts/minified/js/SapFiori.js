WrapInGlobalContext(function() {
    var ctx = this;
    // Column labels of a table or grid: the cells with role columnheader (as SAP Fiori tables mark them), else the
    // header cells.
    ctx.GetColumnLabels = function(e) {
        var table = e.nodeType === 9 ? e.querySelector('table, [role=grid], [role=table]') : e.closest('table, [role=grid], [role=table]');
        if (!table) {
            return null;
        }
        var headers = table.querySelectorAll('[role=columnheader]');
        if (!headers.length) {
            headers = table.querySelectorAll('th');
        }
        return Array.prototype.map.call(headers, ctx.GetText);
    };
});
