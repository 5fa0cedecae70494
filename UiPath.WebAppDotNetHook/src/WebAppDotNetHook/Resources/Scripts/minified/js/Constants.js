WrapInGlobalContext(function() {
    // Integer flags of the results.
    window.N_TRUE = 1;
    window.N_FALSE = 0;
});
