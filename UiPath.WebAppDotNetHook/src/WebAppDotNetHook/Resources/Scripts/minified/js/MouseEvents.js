WrapInGlobalContext(function() {
    var ctx = this;
    // Clicks the element's center as a user does: focus, mousedown, mouseup, click (contextmenu for the right button,
    // auxclick for the middle one); input.clickType 'double' clicks twice and adds dblclick.
    ctx.Click = function(e, input) {
        var box = e.getBoundingClientRect();
        var client = { left: (box.left + box.right) / 2, top: (box.top + box.bottom) / 2 };
        var screen = ctx.ClientToScreenRect(input, { left: client.left, top: client.top, right: client.left, bottom: client.top });
        var button = input.button || 0;
        var init = {
            bubbles: true, cancelable: true, view: e.ownerDocument.defaultView, button: button,
            clientX: client.left, clientY: client.top, screenX: screen.left, screenY: screen.top
        };
        var fire = function(type, detail) {
            init.detail = detail;
            e.dispatchEvent(new MouseEvent(type, init));
        };
        var clicks = input.clickType === 'double' ? 2 : 1;
        for (var i = 1; i <= clicks; ++i) {
            fire('mousedown', i);
            if (i === 1 && e.focus) {
                e.focus();
            }
            fire('mouseup', i);
            fire(button === 0 ? 'click' : (button === 2 ? 'contextmenu' : 'auxclick'), i);
        }
        if (clicks === 2) {
            fire('dblclick', 2);
        }
    };
});
