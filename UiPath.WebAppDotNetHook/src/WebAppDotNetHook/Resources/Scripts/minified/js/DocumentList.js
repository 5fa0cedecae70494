WrapInGlobalContext(function() {
    var ctx = this;
    // The page's document and the documents of its frames that the page may reach (same origin), nested ones included.
    ctx.GetDocuments = function() {
        var docs = [document];
        for (var i = 0; i < docs.length; ++i) {
            var frames = docs[i].querySelectorAll('iframe, frame');
            for (var j = 0; j < frames.length; ++j) {
                try {
                    if (frames[j].contentDocument) {
                        docs.push(frames[j].contentDocument);
                    }
                } catch (err) {
                    // another origin
                }
            }
        }
        return docs;
    };
});
