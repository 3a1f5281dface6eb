/*
 * Browser side of the station pages, called from Blazor through JS interop.
 * saveTextFile downloads text as a file; readChosenFile returns the text of the file chosen in a
 * file input. The label workshop's part: item positions and dragging on #labelCanvas, Code 128
 * previews, black-and-white rasters for the printer's GW command, the history CSV, the on-screen
 * number keyboard and full screen.
 */
window.saveTextFile = (name, text) => {
    const link = document.createElement("a");
    link.href = URL.createObjectURL(new Blob([text], { type: "text/csv;charset=utf-8" }));
    link.download = name;
    document.body.appendChild(link);
    link.click();
    link.remove();
    setTimeout(() => URL.revokeObjectURL(link.href), 1000);
};

window.readChosenFile = async (id) => {
    const file = document.getElementById(id)?.files?.[0];
    return file ? await file.text() : "";
};

// Item positions in canvas pixels, which the print code uses as printer dots.
window.getPositions = () => {
    const positions = {};
    document.querySelectorAll("#labelCanvas .draggable").forEach(item => {
        positions[item.id] = { top: Math.round(item.offsetTop), left: Math.round(item.offsetLeft) };
    });
    return JSON.stringify(positions);
};

window.setPositions = (json) => {
    Object.entries(JSON.parse(json || "{}")).forEach(([id, pos]) => {
        const item = document.getElementById(id);
        if (item && pos) { item.style.top = pos.top + "px"; item.style.left = pos.left + "px"; }
    });
};

window.moveElement = (id, dx, dy) => {
    const item = document.getElementById(id);
    if (!item) return;
    item.style.left = (item.offsetLeft + dx) + "px";
    item.style.top = (item.offsetTop + dy) + "px";
};

// Drags any .draggable item of the canvas with mouse, pen or touch. Listening on the document
// keeps items that Blazor renders later draggable too.
window.startDragSystem = () => {
    if (window.labelDrag !== undefined) return;
    window.labelDrag = null;
    document.addEventListener("pointerdown", e => {
        const item = e.target.closest("#labelCanvas .draggable");
        if (!item) return;
        window.labelDrag = { item, x: e.clientX, y: e.clientY, left: item.offsetLeft, top: item.offsetTop };
    });
    document.addEventListener("pointermove", e => {
        const drag = window.labelDrag;
        if (!drag) return;
        e.preventDefault();
        drag.item.style.left = Math.round(drag.left + e.clientX - drag.x) + "px";
        drag.item.style.top = Math.round(drag.top + e.clientY - drag.y) + "px";
    });
    document.addEventListener("pointerup", () => window.labelDrag = null);
    document.addEventListener("pointercancel", () => window.labelDrag = null);
};

// Code 128 bar and space widths for values 0 to 106 (106 is the stop pattern).
const code128 = ("212222 222122 222221 121223 121322 131222 122213 122312 132212 221213 221312 231212 112232 122132 122231 113222 123122 123221 223211 221132 221231 213212 223112 312131 311222 321122 321221 312212 322112 322211 212123 212321 232121 111323 131123 131321 112313 132113 132311 211313 231113 231311 112133 112331 132131 113123 113321 133121 313121 211331 231131 213113 213311 213131 311123 311321 331121 312113 312311 332111 314111 221411 431111 111224 111422 121124 121421 141122 141221 112214 112412 122114 122411 142112 142211 241211 221114 413111 241112 134111 111242 121142 121241 114212 124112 124211 411212 421112 421211 212141 214121 412121 111143 111341 131141 114113 114311 411113 411311 113141 114131 311141 411131 211412 211214 211232 2331112").split(" ");

// Values of a Code 128 symbol: code set C for an even count of digits, else code set B.
function code128Values(text) {
    const values = /^([0-9]{2})+$/.test(text)
        ? [105, ...text.match(/../g).map(Number)]
        : [104, ...[...text].map(c => c.charCodeAt(0) - 32)];
    if (values.slice(1).some(v => v < 0 || v > 94)) return null;
    const check = values.reduce((sum, v, i) => sum + v * Math.max(i, 1), 0) % 103;
    return [...values, check, 106];
}

window.renderLabelBarcodes = () => {
    document.querySelectorAll("svg.barcode-preview").forEach(svg => {
        const text = svg.dataset.value || "";
        if (svg.dataset.drawn === text) return;
        svg.dataset.drawn = text;
        svg.replaceChildren();
        const values = text ? code128Values(text) : null;
        if (!values) { svg.setAttribute("width", 0); return; }
        const module = 2, height = 70, quiet = 10;
        let x = quiet;
        values.forEach(v => [...code128[v]].forEach((w, i) => {
            const width = Number(w) * module;
            if (i % 2 === 0) {
                const bar = document.createElementNS("http://www.w3.org/2000/svg", "rect");
                bar.setAttribute("x", x); bar.setAttribute("y", 0);
                bar.setAttribute("width", width); bar.setAttribute("height", height);
                svg.appendChild(bar);
            }
            x += width;
        }));
        svg.setAttribute("width", x + quiet);
        svg.setAttribute("height", height);
        svg.setAttribute("viewBox", `0 0 ${x + quiet} ${height}`);
    });
};

// Draws the item's text black on white at the size the preview shows, one bit a dot, the most
// significant bit leftmost, 1 for white and 0 for black as the GW command takes them.
window.companyPrintRaster = (id) => {
    const item = document.getElementById(id || "item-company");
    const canvas = document.getElementById("labelCanvas");
    if (!item || !canvas) return { Data: "", Left: 0, Top: 0, WidthBytes: 0, Height: 0 };
    const box = item.getBoundingClientRect(), origin = canvas.getBoundingClientRect();
    const width = Math.max(8, Math.ceil(box.width)), height = Math.max(1, Math.ceil(box.height));
    const paper = document.createElement("canvas");
    paper.width = width; paper.height = height;
    const ctx = paper.getContext("2d");
    ctx.fillStyle = "#fff"; ctx.fillRect(0, 0, width, height);
    ctx.fillStyle = "#000"; ctx.textBaseline = "alphabetic";
    const walker = document.createTreeWalker(item, NodeFilter.SHOW_TEXT);
    for (let node = walker.nextNode(); node; node = walker.nextNode()) {
        const text = node.textContent.trim();
        if (!text) continue;
        const style = getComputedStyle(node.parentElement);
        ctx.font = `${style.fontStyle} ${style.fontWeight} ${style.fontSize} ${style.fontFamily}`;
        const range = document.createRange();
        range.selectNodeContents(node);
        const rect = range.getBoundingClientRect();
        const metrics = ctx.measureText(text);
        const ascent = metrics.fontBoundingBoxAscent, descent = metrics.fontBoundingBoxDescent;
        ctx.fillText(text, rect.left - box.left, rect.top - box.top + (rect.height - ascent - descent) / 2 + ascent);
    }
    const pixels = ctx.getImageData(0, 0, width, height).data;
    const widthBytes = Math.ceil(width / 8);
    const bytes = new Uint8Array(widthBytes * height).fill(0xff);
    for (let y = 0; y < height; y++)
        for (let x = 0; x < width; x++) {
            const p = (y * width + x) * 4;
            if (pixels[p] + pixels[p + 1] + pixels[p + 2] < 384) bytes[y * widthBytes + (x >> 3)] &= ~(0x80 >> (x & 7));
        }
    let binary = "";
    bytes.forEach(b => binary += String.fromCharCode(b));
    return { Data: btoa(binary), Left: Math.round(box.left - origin.left), Top: Math.round(box.top - origin.top), WidthBytes: widthBytes, Height: height };
};

// The print history (a list of BaskiKaydi) as a CSV file that Excel opens with Turkish letters.
window.downloadProductionCsv = (json) => {
    const cell = v => /[;"\r\n]/.test(String(v)) ? `"${String(v).replace(/"/g, '""')}"` : String(v);
    const rows = JSON.parse(json || "[]").map(r =>
        [new Date(r.Zaman).toLocaleString("tr-TR"), r.Urun, r.Parti, r.Agirlik, r.Barkod].map(cell).join(";"));
    window.saveTextFile("uretim-kayitlari.csv", "\uFEFF" + ["Zaman;Ürün;Parti;Net ağırlık (kg);Barkod", ...rows].join("\r\n") + "\r\n");
};

// An on-screen number keyboard for fields marked data-keyboard="numeric". Keys type into the
// field that last had focus and raise input and change, so Blazor's @bind sees the new value.
window.initTouchKeyboard = () => {
    if (document.getElementById("touch-keyboard")) return;
    const board = document.createElement("div");
    board.id = "touch-keyboard";
    board.hidden = true;
    ["1", "2", "3", "4", "5", "6", "7", "8", "9", ",", "0", ".", "⌫", "Temizle", "Kapat"].forEach(key => {
        const button = document.createElement("button");
        button.type = "button";
        button.textContent = key;
        button.addEventListener("pointerdown", e => e.preventDefault());
        button.addEventListener("click", () => {
            const field = window.touchKeyboardField;
            if (key === "Kapat") { board.hidden = true; return; }
            if (!field || !document.contains(field)) return;
            field.value = key === "⌫" ? field.value.slice(0, -1) : key === "Temizle" ? "" : field.value + key;
            field.dispatchEvent(new Event("input", { bubbles: true }));
            field.dispatchEvent(new Event("change", { bubbles: true }));
        });
        board.appendChild(button);
    });
    document.body.appendChild(board);
    document.addEventListener("focusin", e => {
        if (e.target.matches && e.target.matches('[data-keyboard="numeric"]')) window.touchKeyboardField = e.target;
    });
};

window.openTouchKeyboard = () => {
    const board = document.getElementById("touch-keyboard");
    if (board) board.hidden = false;
    window.touchKeyboardField?.focus();
};

window.toggleStudioFullscreen = () => document.fullscreenElement
    ? document.exitFullscreen()
    : document.documentElement.requestFullscreen();
