/*
 * Browser side of the station pages, called from Blazor through JS interop.
 * saveTextFile downloads text as a file; readChosenFile returns the text of the file chosen in a
 * file input.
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
