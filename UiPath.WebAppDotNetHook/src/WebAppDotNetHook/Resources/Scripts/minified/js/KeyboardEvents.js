WrapInGlobalContext(function() {
    var ctx = this;
    // Types text into a field as a user does: for each character keydown, keypress, the character with an input
    // event, keyup; a change event at the end. Without append the field is emptied first.
    ctx.TypeText = function(e, text, append) {
        var editable = e.isContentEditable;
        var get = function() { return editable ? e.textContent : e.value; };
        var set = function(value) { if (editable) { e.textContent = value; } else { e.value = value; } };
        e.focus();
        if (!append) {
            set('');
        }
        for (var i = 0; i < text.length; ++i) {
            var init = { key: text[i], bubbles: true, cancelable: true };
            ctx.DebugKeyboardEvent(e, 'keydown', text[i]);
            if (e.dispatchEvent(new KeyboardEvent('keydown', init)) && e.dispatchEvent(new KeyboardEvent('keypress', init))) {
                set(get() + text[i]);
                e.dispatchEvent(new InputEvent('input', { bubbles: true, data: text[i], inputType: 'insertText' }));
            }
            e.dispatchEvent(new KeyboardEvent('keyup', init));
        }
        e.dispatchEvent(new Event('change', { bubbles: true }));
    };
});
