// Style and position of the page's visible elements, sent with the page's HTML to the recipe
// service as styles.json (BrowserView.DownloadRecipe). Returns a JSON array with one object per
// element that takes up space, in document order: its index among document.getElementsByTagName('*'),
// its tag, its box in page coordinates and the font and colour it is shown in.

function PaprikaGetStyleAndPositionInfoFromPage() {
    var elements = document.getElementsByTagName('*');
    var info = [];
    for (var i = 0; i < elements.length; i++) {
        var rect = elements[i].getBoundingClientRect();
        if (rect.width == 0 || rect.height == 0) continue;
        var style = window.getComputedStyle(elements[i]);
        info.push({
            index: i,
            tag: elements[i].tagName.toLowerCase(),
            x: Math.round(rect.left + window.pageXOffset),
            y: Math.round(rect.top + window.pageYOffset),
            width: Math.round(rect.width),
            height: Math.round(rect.height),
            fontSize: style.fontSize,
            fontWeight: style.fontWeight,
            color: style.color
        });
    }
    return JSON.stringify(info);
}
