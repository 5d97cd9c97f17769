/*
 * Builds HTML strings that display recipes and share grocery lists and meal plans. A recipe is
 * rendered as two fragments: ingredients, and directions with notes and nutrition. Both fragments
 * use the current font size from SettingsManager and HeaderWithString for section titles, and
 * BodyWithString wraps content in a styled page. Recipe text lines are trimmed and HTML-encoded
 * before insertion. SortMeals groups meals by week, day and meal type for HtmlForMeals, and both
 * list exports can end with EmailSignature.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Paprika.Ingredients;
using Paprika.Data;
using Paprika.Utils;
using System.Collections.Specialized;

namespace Paprika.Misc
{
    class PaprikaHtml
    {
        /// <summary>
        /// Group 1 captures a leading quantity made of digits, slashes, dots and fraction
        /// characters, optionally a range joined by - or to; group 2 holds the rest. "1 1/2 cups
        /// flour" gives "1 1/2" and " cups flour", "2-3 eggs" gives "2-3" and " eggs", and a line
        /// starting with a word does not match.
        /// </summary>
        public static Regex IngredientRegex = new Regex("(^[\\d/\\.¼½¾⅚⅜⅓⅔⅙⅕⅝⅖⅘⅛⅞⅗]+(?:\\s*(?:-|to)?\\s*[\\d/\\.¼½¾⅚⅜⅓⅔⅙⅕⅝⅖⅘⅛⅞⅗]+)?)(.*)");

        /// <summary>
        /// Inserts the content unchanged into a complete page with fixed colors and font, and with
        /// text selection turned off.
        /// </summary>
        public static string BodyWithString(string content)
        {
            var textColor = "#222222";
            var backgroundColor = "#ffffff";
            return String.Format("<html><body style='background-color:{0}; font-size:15px; font-family:Segoe UI; color:{1}; -webkit-user-select:none; cursor:default;'>{2}</body></html>", backgroundColor, textColor, content);
        }
        
        public static string HeaderWithString(string header)
        {
            var headerColor = "#d10505";
            return String.Format("<h5 style='font-size:18px; font-weight:normal; padding-bottom:4px; margin-bottom:0px; color:{0};'>{1}</h5>", headerColor, header);
        }

        public static string IngredientsForString(string ingredients)
        {
            int fontSize = SettingsManager.CurrentFontSize();

            // Null ingredients yield an empty string, with no header and no list.
            if (ingredients == null) {
                return "";
            }

            StringBuilder builder = new StringBuilder();
            builder.Append("<style type='text/css'> .fade { color: #aaa; text-decoration: line-through; }</style>");
            builder.Append(PaprikaHtml.HeaderWithString("Ingredients"));
            builder.Append("<ul style='list-style-type:none; margin:0; padding:0;'>");

            // Splits on LF or CRLF, and each line becomes one list entry.
            String[] pieces = Regex.Split(ingredients, @"\r?\n");
            foreach (string line in pieces) {
                
                string text = line.Trim();
                if (text.Length > 0) {
                    // A line ending in a colon is treated as a section heading and shown bold,
                    // with no quantity parsing.
                    if (text.EndsWith(":")) {
                        builder.AppendFormat("<li style='font-size:{0}px; font-weight: bold; padding:6px 0; margin:0;'>{1}</li>", fontSize, WebUtility.HtmlEncode(text));
                    } else {
                        Match m = IngredientRegex.Match(text);
                        bool didMatch = m.Success;
                        // Without a match the quantity span is empty and the whole line is the
                        // ingredient text.
                        string quantity = didMatch ? m.Groups[1].Value : "";
                        string ingredient = didMatch ? m.Groups[2].Value : text;
                        builder.AppendFormat("<li style='text-indent:-10px; font-size:{0}px; font-weight:normal; margin:0 0 0 10px; padding:4px 0;'><span style='font-weight:bold;'>{1}</span><span>{2}</span></li>", fontSize, WebUtility.HtmlEncode(quantity), WebUtility.HtmlEncode(ingredient));
                    }
                } else {
                    // Blank or whitespace-only lines become line breaks, which keeps gaps between
                    // groups.
                    builder.Append("<br/>");
                }
            }
            
            builder.Append("</ul>");
            
            return builder.ToString();
        }
        
        public static string DirectionsForString(string directions, string notes, string nutrition)
        {
            int fontSize = SettingsManager.CurrentFontSize();
            String highlightColor = "#e8e7e3";
            
            StringBuilder builder = new StringBuilder();
            // Doubled braces are literal braces in the format string; the style block is emitted
            // even when every section is empty.
            builder.AppendFormat("<style type='text/css'> p {{ padding:6px 8px; margin:0px -8px; font-size:{0}px; -webkit-border-radius:5px; }} .highlight {{ background-color:{1}; }}</style>", fontSize, highlightColor);

            // Sections appear in a fixed order, each only when its text is non-empty.
            if (!String.IsNullOrEmpty(directions)) {
                builder.Append(PaprikaHtml.HeaderWithString("Directions"));
                builder.Append(PaprikaHtml.HtmlForText(directions));
            }

            if (!String.IsNullOrEmpty(notes)) {
                builder.Append(PaprikaHtml.HeaderWithString("Notes"));
                builder.Append(PaprikaHtml.HtmlForText(notes));
            }

            if (!String.IsNullOrEmpty(nutrition)) {
                builder.Append(PaprikaHtml.HeaderWithString("Nutrition"));
                builder.Append(PaprikaHtml.HtmlForText(nutrition));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Every line, blank ones included, becomes its own trimmed and encoded paragraph. A null
        /// text makes Regex.Split throw, which DirectionsForString avoids by checking first.
        /// </summary>
        public static string HtmlForText(string text)
        {
            StringBuilder builder = new StringBuilder();

            String[] pieces = Regex.Split(text, @"\r?\n");
            foreach (string line in pieces) {
                builder.AppendFormat("<p>{0}</p>", WebUtility.HtmlEncode(line.Trim()));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Both list exports append this paragraph when includeSignature is set.
        /// </summary>
        public static string EmailSignature()
        {
            return String.Format("<p class='clear'>{0} <a href='http://www.recipecloud.example'>Paprika Recipe Manager</a></p>", "Sent From");
        }

        public static String HtmlForGroceryList(List<ConsolidatedItem> items, bool includeSignature)
        {
            // The setting picks the grouping key: the aisle when on, the recipe title when off.
            bool showingAisles = Properties.Settings.Default.GroceryListAisles;

            StringBuilder builder = new StringBuilder();
            builder.Append("<html><body style='font-family: \"Helvetica Neue\", \"Segoe UI\", sans-serif; margin:20px;'>");
            builder.AppendFormat ("<h3>{0}</h3>", "Grocery List");

            String lastGroupLabel = null;
            foreach(ConsolidatedItem item in items) {
                String groupLabel = showingAisles ? item.Aisle : item.RecipeTitle;
                // A heading is written whenever the label differs from the previous item's. Items
                // must arrive ordered by that key to get one heading per group; aisles Produce,
                // Dairy, Produce would yield three headings.
                if (lastGroupLabel == null || !lastGroupLabel.Equals(groupLabel)) {
                    builder.AppendFormat("<h4>{0}</h4>", WebUtility.HtmlEncode(groupLabel));
                    lastGroupLabel = groupLabel;
                }

                // Purchased and unpurchased items get different box characters as prefixes.
                String prefix = item.Purchased ? "&#9746;" : "&#9744;";
                builder.AppendFormat("{0} {1}<br/>", prefix, WebUtility.HtmlEncode(item.Name));
            }

            if (includeSignature) {
                builder.Append(PaprikaHtml.EmailSignature());
            }

            builder.Append("</body></html>");

            return builder.ToString();
        }

        public static String DateRangeForMeals(IEnumerable<Meal> meals)
        {
            // An empty sequence yields an empty string.
            if (meals.Count() == 0) {
                return "";
            }

            // Sorted by date, then by meal type; every meal needs a Date, since .Value throws on a
            // null date.
            var ordered = meals.OrderBy(m => m.Date).ThenBy(m => m.Type);
            Meal first = ordered.First();
            Meal last = ordered.Last();
            
            // Meals that all fall on one day give a single short date; otherwise the first and
            // last dates are joined by a dash.
            if (DateUtil.IsSameDay(first.Date.Value, last.Date.Value)) {
                return first.Date.Value.ToShortDateString();
            } else {
                return String.Format("{0} - {1}", first.Date.Value.ToShortDateString(), last.Date.Value.ToShortDateString());
            }
        }

        /// <summary>
        /// Builds three nested levels (week label, then long date label, then meal type string),
        /// each ending in a list of meals. OrderedDictionary keeps insertion order, so groups
        /// follow the order in which their first meal appears in the input, not date order. Its
        /// indexer returns null for a missing key, and that null drives each create-if-missing
        /// step.
        /// </summary>
        public static OrderedDictionary SortMeals(IEnumerable<Meal> meals)
        {
            var byWeek = new OrderedDictionary();
            foreach (var meal in meals) {
                var start = DateUtil.FirstDayOfWeek(meal.Date.Value);
                var end = DateUtil.LastDayOfWeek(meal.Date.Value);
                // Meals in the same week share this label, so two dates between the same first and
                // last day of the week land under one key.
                var weekLabel = String.Format("{0} - {1}", start.ToLongDateString(), end.ToLongDateString());

                OrderedDictionary byDate = (OrderedDictionary)byWeek[weekLabel];
                if (byDate == null) {
                    byDate = new OrderedDictionary();
                    byWeek[weekLabel] = byDate;
                }

                string dateLabel = meal.Date.Value.ToLongDateString();
                OrderedDictionary byType = (OrderedDictionary)byDate[dateLabel];
                if (byType == null) {
                    byType = new OrderedDictionary();
                    byDate[dateLabel] = byType;
                }

                string typeValue = meal.TypeString;
                List<Meal> mealsForType = (List<Meal>)byType[typeValue];
                if (mealsForType == null) {
                    mealsForType = new List<Meal>();
                    byType[typeValue] = mealsForType;
                }
                mealsForType.Add(meal);
            }
            
            return byWeek;
        }
        
        /// <summary>
        /// Renders each week as an h3 and each day as an h5, with one paragraph per meal type
        /// listing that type's meal names.
        /// </summary>
        public static String HtmlForMeals(IEnumerable<Meal> meals, bool includeSignature)
        {
            OrderedDictionary byWeek = SortMeals(meals);
            
            StringBuilder builder = new StringBuilder();
            builder.Append("<html><body style='font-family: \"Helvetica Neue\", \"Segoe UI\", sans-serif; margin:20px;'>");

            foreach (DictionaryEntry weekEntry in byWeek) {
                builder.AppendFormat ("<h3>{0}</h3>", (String)weekEntry.Key);
                OrderedDictionary byDate = (OrderedDictionary)weekEntry.Value;

                foreach (DictionaryEntry dateEntry in byDate) {
                    builder.AppendFormat ("<h5>{0}</h5>", (String)dateEntry.Key);
                    OrderedDictionary byType = (OrderedDictionary)dateEntry.Value;

                    foreach (DictionaryEntry typeEntry in byType) {
                        List<Meal> mealsForType = (List<Meal>)typeEntry.Value;
                        String mealString = Meal.CommaSeparatedMealNames(mealsForType);
                        builder.AppendFormat ("<p>{0}: {1}</p>", WebUtility.HtmlEncode((String)typeEntry.Key), WebUtility.HtmlEncode(mealString));
                    }
                }
            }

            if (includeSignature) {
                builder.Append(PaprikaHtml.EmailSignature());
            }

            builder.Append("</body></html>");

            return builder.ToString();
        }
    }
}
