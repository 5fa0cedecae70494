WrapInGlobalContext(function() {
    var ctx = this;
    // Results: retCode N_TRUE on success, N_FALSE on failure, beside the given fields.
    ctx.Success = function(fields) {
        fields = fields || {};
        fields.retCode = N_TRUE;
        return fields;
    };
    ctx.Failure = function(fields) {
        fields = fields || {};
        fields.retCode = N_FALSE;
        return fields;
    };
    // Matches text against a pattern where '*' stands for any text and '?' for one character.
    ctx.WildcardMatch = function(pattern, text) {
        var source = String(pattern).replace(/[.+^${}()|[\]\\]/g, '\\$&').replace(/\*/g, '.*').replace(/\?/g, '.');
        return new RegExp('^' + source + '$').test(String(text));
    };
});
