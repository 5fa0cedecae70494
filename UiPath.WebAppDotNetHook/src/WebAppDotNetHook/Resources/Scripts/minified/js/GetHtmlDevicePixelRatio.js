// Input {}: device pixels per CSS pixel.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    sendResponse(ctx.Success({ devicePixelRatio: ctx.GetDevicePixelRatio() }));
};
