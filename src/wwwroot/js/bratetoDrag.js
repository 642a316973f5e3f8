// Helpers for the sound font reorder dialog: grab cursors, pointer-capture release and
// auto-scroll of the list while a row is being dragged.
window.bratetoDrag = (function () {
    var EDGE = 40;        // px from the top/bottom edge where auto-scroll starts
    var MAX_SPEED = 14;   // px per animation frame at the very edge
    var state = null;     // { scrollEl, y, frame }

    function onMove(e) {
        if (!state) return;
        // No button held any more (release was missed): stop scrolling.
        if (e.pointerType === 'mouse' && e.buttons === 0) { endDrag(); return; }
        state.y = e.clientY;
    }

    function tick() {
        if (!state) return;
        var el = state.scrollEl;
        if (el && el.getBoundingClientRect) {
            var r = el.getBoundingClientRect();
            var speed = 0;
            if (state.y < r.top + EDGE) speed = -MAX_SPEED * Math.min(1, (r.top + EDGE - state.y) / EDGE);
            else if (state.y > r.bottom - EDGE) speed = MAX_SPEED * Math.min(1, (state.y - (r.bottom - EDGE)) / EDGE);
            if (speed) el.scrollTop += speed;
        }
        state.frame = requestAnimationFrame(tick);
    }

    function endDrag() {
        if (!state) return;   // harmless when called twice
        cancelAnimationFrame(state.frame);
        state = null;
        document.removeEventListener('pointermove', onMove);
        document.removeEventListener('pointerup', endDrag);
        document.removeEventListener('pointercancel', endDrag);
        document.body.classList.remove('brateto-grabbing');
    }

    return {
        applyGrabCursors: function (listEl) {
            if (!listEl || !listEl.querySelectorAll) return;
            listEl.querySelectorAll('.drag-handle').forEach(function (h) {
                h.style.cursor = 'grab';
                h.style.touchAction = 'none';
            });
        },

        releaseCapture: function (handleEl, pointerId) {
            try {
                if (handleEl && handleEl.hasPointerCapture && handleEl.hasPointerCapture(pointerId)) {
                    handleEl.releasePointerCapture(pointerId);
                }
            } catch (err) { }
        },

        startDrag: function (handleEl, scrollContainerEl, clientX, clientY) {
            endDrag();
            state = { scrollEl: scrollContainerEl, y: clientY, frame: 0 };
            document.body.classList.add('brateto-grabbing');
            document.addEventListener('pointermove', onMove);
            document.addEventListener('pointerup', endDrag);
            document.addEventListener('pointercancel', endDrag);
            state.frame = requestAnimationFrame(tick);
        },

        endDrag: endDrag
    };
})();
