WrapInGlobalContext(function() {
    var ctx = this;
    // Device pixels per CSS pixel (Chromium folds the page zoom into it).
    ctx.GetDevicePixelRatio = function() {
        return window.devicePixelRatio || 1;
    };
});
