// Canvas previewer for GraFx bitmaps. Each bitmap row is one frame: a strip of LED colours
// ("#rrggbb" strings, empty = off). The current row is drawn as a tall strip at the bottom of
// the canvas; the rows before it are drawn above as thin lines fading out.
window.grafxPreviewer = (function () {
    var BACKGROUND = '#111';
    var STRIP_HEIGHT = 36;   // height of the current frame's strip
    var HISTORY_LINE = 4;    // height of each earlier row drawn above it
    var GAP = 6;             // space between history and strip

    var ref = null;          // DotNetObjectReference (OnFrameChanged)
    var canvasId = null;
    var rows = null;         // array of frames, each an array of colour strings
    var ledCount = 0;
    var delay = 25;
    var timer = 0;
    var frame = -1;          // last frame drawn (-1 = none yet)
    var playWanted = false;  // play asked for before init gave the canvas

    function getCanvas() {
        var c = canvasId ? document.getElementById(canvasId) : null;
        return c && c.getContext ? c : null;
    }

    function clear(ctx, c) {
        ctx.clearRect(0, 0, c.width, c.height);
        ctx.fillStyle = BACKGROUND;
        ctx.fillRect(0, 0, c.width, c.height);
    }

    function drawRow(ctx, row, y, h, cell) {
        if (!row) return;
        for (var i = 0; i < row.length && i < ledCount; i++) {
            var col = row[i];
            if (!col) continue;
            ctx.fillStyle = '#000';
            ctx.fillStyle = col;   // an invalid string leaves '#000'
            ctx.fillRect(Math.floor(i * cell), y, Math.ceil(cell), h);
        }
    }

    function draw(index) {
        var c = getCanvas();
        if (!c || !rows || !rows.length) return;
        var ctx = c.getContext('2d');
        var n = rows.length;
        var cell = c.width / Math.max(1, ledCount);
        clear(ctx, c);

        var stripY = c.height - STRIP_HEIGHT;
        var history = Math.min(n - 1, Math.floor((stripY - GAP) / HISTORY_LINE));
        for (var k = 1; k <= history; k++) {
            ctx.globalAlpha = 0.6 * (1 - (k - 1) / history);
            drawRow(ctx, rows[(index - k + n) % n], stripY - GAP - k * HISTORY_LINE, HISTORY_LINE - 1, cell);
        }
        ctx.globalAlpha = 1;
        drawRow(ctx, rows[index], stripY, STRIP_HEIGHT, cell);
    }

    function show(index) {
        frame = index;
        draw(index);
        if (ref) ref.invokeMethodAsync('OnFrameChanged', index).catch(function () { });
    }

    function step() {
        if (!rows || !rows.length) return;
        show((frame + 1) % rows.length);
    }

    function stop() {
        if (timer) clearInterval(timer);
        timer = 0;
    }

    function play() {
        playWanted = !ref;
        if (!ref || !rows || !rows.length) return;
        stop();
        step();
        timer = setInterval(step, delay);
    }

    return {
        init: function (dotnetRef, id) {
            stop();
            ref = dotnetRef;
            canvasId = id;
            if (playWanted) play();   // a bitmap loaded and played before the canvas was there
        },

        loadBitmap: function (frames, width, delayMs) {
            rows = Array.isArray(frames) ? frames : [];
            var first = rows.length ? rows[0] : null;
            ledCount = width > 0 ? width : (first ? first.length : 0);
            delay = Math.max(5, delayMs | 0 || 25);
            frame = -1;
            if (timer) { stop(); timer = setInterval(step, delay); }   // keep playing with the new data
        },

        play: play,

        stop: function () { playWanted = false; stop(); },

        seekFrame: function (index) {
            if (!ref || !rows || !rows.length) return;
            var n = rows.length;
            show(((index | 0) % n + n) % n);
        },

        clearCanvas: function () {
            var c = getCanvas();
            if (!ref || !c) return;
            clear(c.getContext('2d'), c);
        },

        dispose: function () {
            stop();
            ref = null;
            rows = null;
            playWanted = false;
            frame = -1;
        }
    };
})();
