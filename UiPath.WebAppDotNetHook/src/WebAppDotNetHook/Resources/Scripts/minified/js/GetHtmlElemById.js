// Input {id}: the element with that HTML id (in the page or its frames), its customId, and whether the document has loaded.
GetGlobalContext().InjectedFunction = function(ctx, input, sender, sendResponse) {
    var isDocumentReady = document.readyState === 'complete' ? N_TRUE : N_FALSE;
    var docs = ctx.GetDocuments();
    for (var i = 0; i < docs.length; ++i) {
        var e = docs[i].getElementById(input.id);
        if (e) {
            sendResponse(ctx.Success({ customId: ctx.GetCustomId(e), isDocumentReady: isDocumentReady }));
            return;
        }
    }
    sendResponse(ctx.Failure({ customId: '', isDocumentReady: isDocumentReady }));
};
