// Selection on the recipe's ingredient and direction pages (RecipeView, pages built by
// PaprikaHtml). A click on an ingredient crosses it out (class "fade"); a click on a direction
// highlights it (class "highlight"), a second click removes the highlight. Each change is reported
// to the bound object Paprika, and the Reselect functions put back what was reported when the
// page is loaded again. Ingredients are reported as the indexes of the crossed-out <li> elements
// joined by commas, e.g. "0,3"; the direction as the index of its <p>, or -1 for none.

function PaprikaReselectIngredients(str) {
    var items = document.getElementsByTagName('li');
    var indexes = str.split(',');
    for (var i = 0; i < indexes.length; i++) {
        var item = items[parseInt(indexes[i], 10)];
        if (item) item.classList.add('fade');
    }
}

function PaprikaAddOnClickHandlerIngredients() {
    var items = document.getElementsByTagName('li');
    for (var i = 0; i < items.length; i++) {
        // Section headings (lines ending in ":") have no quantity span and are not crossed out.
        if (items[i].getElementsByTagName('span').length == 0) continue;
        items[i].onclick = function () {
            this.classList.toggle('fade');
            var selected = [];
            for (var j = 0; j < items.length; j++) {
                if (items[j].classList.contains('fade')) selected.push(j);
            }
            Paprika.changeSelectedIngredients_(selected.join(','));
        };
    }
}

function PaprikaReselectDirection(str) {
    var paragraph = document.getElementsByTagName('p')[parseInt(str, 10)];
    if (paragraph) paragraph.classList.add('highlight');
}

function PaprikaAddOnClickHandlerDirections() {
    var paragraphs = document.getElementsByTagName('p');
    for (var i = 0; i < paragraphs.length; i++) {
        paragraphs[i].onclick = (function (index) {
            return function () {
                var wasHighlighted = this.classList.contains('highlight');
                for (var j = 0; j < paragraphs.length; j++) paragraphs[j].classList.remove('highlight');
                if (!wasHighlighted) this.classList.add('highlight');
                Paprika.changeSelectedDirection_(wasHighlighted ? -1 : index);
            };
        })(i);
    }
}
