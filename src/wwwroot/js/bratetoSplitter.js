// Drag-to-resize for the shell splitters (div.brateto-splitter[data-brateto-splitter]).
// Uses event delegation on document, so splitters and the shell may be re-rendered freely.
window.bratetoSplitter = (function () {
    var METHODS = { left: 'SetLeftWidth', right: 'SetRightWidth', bottom: 'SetBottomHeight' };
    var ref = null;            // DotNetObjectReference of the Home page
    var shellSelector = '.brateto-shell';
    var listening = false;
    var drag = null;           // { side, pointerId, splitter }
    var pending = null;        // { method, px } waiting for the next animation frame
    var frame = 0;

    function flush() {
        frame = 0;
        var p = pending;
        pending = null;
        if (p && ref) {
            ref.invokeMethodAsync(p.method, p.px).catch(function () { });
        }
    }

    function measure(side, e) {
        var shell = document.querySelector(shellSelector);
        if (!shell) return null;
        if (side === 'left') return e.clientX - shell.getBoundingClientRect().left;
        if (side === 'right') return shell.getBoundingClientRect().right - e.clientX;
        var center = shell.querySelector('.brateto-shell-center');
        return center ? center.getBoundingClientRect().bottom - e.clientY : null;
    }

    function onPointerDown(e) {
        if (e.button !== 0 || !ref || !e.target.closest) return;
        var splitter = e.target.closest('.brateto-splitter[data-brateto-splitter]');
        if (!splitter) return;
        var side = splitter.getAttribute('data-brateto-splitter');
        if (!METHODS[side]) return;
        e.preventDefault();
        drag = { side: side, pointerId: e.pointerId, splitter: splitter };
        try { splitter.setPointerCapture(e.pointerId); } catch (err) { }
        document.body.classList.add(side === 'bottom' ? 'brateto-resizing-row' : 'brateto-resizing-col');
        document.body.setAttribute('data-brateto-dragging', side);
        ref.invokeMethodAsync('SetNativeCursor', side === 'bottom' ? 'row-resize' : 'col-resize').catch(function () { });
    }

    function onPointerMove(e) {
        if (!drag || e.pointerId !== drag.pointerId) return;
        e.preventDefault();
        var px = measure(drag.side, e);
        if (px === null) return;
        pending = { method: METHODS[drag.side], px: Math.max(0, Math.round(px)) };
        if (!frame) frame = requestAnimationFrame(flush);
    }

    function endDrag(e) {
        if (!drag || (e && e.pointerId !== undefined && e.pointerId !== drag.pointerId)) return;
        try { drag.splitter.releasePointerCapture(drag.pointerId); } catch (err) { }
        drag = null;
        document.body.classList.remove('brateto-resizing-row', 'brateto-resizing-col');
        document.body.removeAttribute('data-brateto-dragging');
        if (ref) ref.invokeMethodAsync('SetNativeCursor', 'default').catch(function () { });
        // A pending value (if any) is still sent by the scheduled animation frame.
    }

    return {
        attach: function (dotnetRef, selector) {
            ref = dotnetRef;                      // a later attach replaces the earlier page
            if (selector) shellSelector = selector;
            if (listening) return;
            listening = true;
            document.addEventListener('pointerdown', onPointerDown);
            document.addEventListener('pointermove', onPointerMove);
            document.addEventListener('pointerup', endDrag);
            document.addEventListener('pointercancel', endDrag);
            window.addEventListener('blur', function () { endDrag(); });
        }
    };
})();
