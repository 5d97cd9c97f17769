/*
 * Imports MasterCook MXP plain-text exports line by line with a small state machine. A title line
 * marks a new recipe: it saves the one in progress and starts fresh collections. Labelled lines
 * (Recipe By, Serving Size, Categories, NOTES) are handled where they appear. Column headers and
 * blank lines switch the state that decides where the following unlabelled lines go. A Preparation
 * line, or a blank line while reading ingredients, starts the directions. Lines starting with
 * dashes are separators and are dropped. The last recipe is saved after the loop, so the count
 * equals the number of title lines seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Paprika.Data;
using Paprika.Utils;

namespace Paprika.Importers
{
    class MasterCookMxpImporter : RecipeImporter
    {
        /// <summary>
        /// Tolerates any spacing around the words and allows trailing text after the closing
        /// asterisk.
        /// </summary>
        private static Regex TitleRegex = new Regex(@"\*\s*Exported\s+from\s+MasterCook\s*\*.*");
        /// <summary>
        /// For example, "Serving Size  : 4    Preparation Time :0:30" gives group 1 " 4    " and
        /// group 2 "0:30".
        /// </summary>
        private static Regex ServingsRegex = new Regex(@"Serving Size\s*:(.*)Preparation Time\s*:(.*)");

        public override int ParseFile(string filename)
        {
            int count = 0;
            MxpParserState state = MxpParserState.None;
            Dictionary<string, string> data = null;
            List<string> ingredients = null;
            List<string> directions = null;
            List<string> categories = null;
            List<string> notes = null;

            // Lines are read lazily in ISO-8859-1, so the whole file is never held in memory at
            // once.
            foreach (var line in File.ReadLines(filename, Encoding.GetEncoding("ISO-8859-1")))
            {
                // State invariants:
                // data, ingredients, directions, categories != null always

                var cleaned = line.Trim();

                // Each title line closes the previous recipe, which is why only the final recipe
                // needs the save after the loop.
                if (TitleRegex.Match(cleaned).Success)
                {
                    // Save off whatever we already have
                    if (data != null)
                    {
                        SaveRecipe(data, ingredients, directions, notes, categories);
                        count++;
                    }

                    // Create a new data chunk
                    data = new Dictionary<string, string>();
                    ingredients = new List<string>();
                    directions = new List<string>();
                    categories = new List<string>();
                    notes = new List<string>();

                    // Next piece of information is the name
                    state = MxpParserState.Name;
                }
                else if (cleaned.StartsWith("Recipe By"))
                {
                    // Next piece of information is the source
                    var source = Regex.Replace(cleaned, @"Recipe By\s*:", "");
                    // Only the label is removed, so leading spaces remain; they are collapsed when
                    // the recipe is saved.
                    data["source"] = source;
                }
                else if (cleaned.StartsWith("Serving Size"))
                {
                    // The next piece of information is the serving size
                    //                             and the cooking time
                    var match = ServingsRegex.Match(cleaned);
                    // With the example above, servings becomes "4 servings" and prep_time becomes
                    // "30 min". A blank servings column stores nothing.
                    if (match.Success)
                    {
                        var servingsText = match.Groups[1].Value;
                        var prepTime = match.Groups[2].Value;

                        if (servingsText != null)
                        {
                            var trimmed = servingsText.Trim();
                            if (trimmed.Length > 0)
                            {
                                data["servings"] = string.Format("{0} servings", trimmed);
                            }
                        }

                        if (prepTime != null)
                        {
                            // Null means the time column was blank or just ":", and then no prep
                            // time is stored.
                            var preparationTime = ParsePrepTime(prepTime);
                            if (preparationTime != null)
                            {
                                data["prep_time"] = preparationTime;
                            }
                        }
                    }
                }
                else if (cleaned.StartsWith("Preparation") || (cleaned.Length == 0 && state == MxpParserState.Ingredients))
                {
                    // Next piece of information is the directions
                    state = MxpParserState.Directions;
                }
                else if (cleaned.StartsWith("Amount") && cleaned.Contains("Ingredient -- Preparation Method"))
                {
                    // Next is the list of ingredients
                    state = MxpParserState.Ingredients;
                }
                else if (cleaned.StartsWith("Categories"))
                {
                    // Starting to read categories
                    state = MxpParserState.Categories;

                    // The label is removed and the rest is split on runs of two or more whitespace
                    // characters. For example, "Categories    : Main Dish    Beef" gives " Main
                    // Dish" and "Beef"; the leading space is trimmed later by the category lookup.
                    string[] components = Regex.Split(Regex.Replace(cleaned, @"Categories\s*:", ""), @"\s{2,}");
                    foreach (var component in components)
                    {
                        categories.Add(component);
                    }
                }
                else if (cleaned.StartsWith("NOTES"))
                {
                    // Next thing is the notes
                    state = MxpParserState.Notes;

                    // Notes lines are joined with single spaces when the recipe is saved.
                    var note = Regex.Replace(cleaned, @"NOTES\s*:", "");
                    notes.Add(note);
                }
                else if (!cleaned.StartsWith("---") && !cleaned.StartsWith("- - - - - - -"))
                {
                    // Direction lines keep their raw indentation, and an empty raw line becomes a
                    // paragraph break. SaveRecipe joins the pieces with no separator.
                    if (state == MxpParserState.Directions)
                    {
                        // Capture directions
                        if (line.Length > 0)
                        {
                            directions.Add(line);
                        }
                        else
                        {
                            // Keep track of new paragraphs
                            directions.Add("\n\n");
                        }
                    }
                    else if (state == MxpParserState.Ingredients && cleaned.Length > 0)
                    {
                        // Collapses column padding, so "1  cup    flour" becomes "1 cup flour".
                        var ingredient = Regex.Replace(cleaned, " +", " ");
                        ingredients.Add(ingredient);
                    }
                    else if (state == MxpParserState.Name && cleaned.Length > 0)
                    {
                        data["name"] = cleaned;
                    }
                    else if (state == MxpParserState.Categories && cleaned.Length > 0)
                    {
                        // Category lists can wrap onto following lines, which are split the same
                        // way as the labelled line.
                        string[] components = Regex.Split(cleaned, @"\s{2,}");
                        foreach (var component in components)
                        {
                            categories.Add(component);
                        }
                    }
                    else if (state == MxpParserState.Notes && cleaned.Length > 0)
                    {
                        // Trimmed continuation lines of the notes block.
                        notes.Add(cleaned);
                    }
                }
            }

            // Import last recipe
            if (data != null)
            {
                // The final recipe has no following title line to trigger its save.
                SaveRecipe(data, ingredients, directions, notes, categories);
                count++;
            }

            return count;
        }

        /// <summary>
        /// Same conversion as in the XML importer: "1:30" gives "1 hr 30 min" and "0:00" gives "0
        /// min". Blank input or ":" gives null, and input without exactly one colon gives an empty
        /// string.
        /// </summary>
        private string ParsePrepTime(string time)
        {
            string trimmedTime = time.Trim();
            if (trimmedTime.Length == 0 || trimmedTime.Equals(":"))
            {
                return null;
            }

            StringBuilder prepTime = new StringBuilder();
            string[] pieces = trimmedTime.Split(new char[] { ':' });
            if (pieces.Length == 2)
            {
                string hours = pieces[0];
                string minutes = pieces[1];

                if (!hours.Equals("0"))
                {
                    prepTime.AppendFormat("{0} hr", hours);
                }

                if (prepTime.Length > 0) { prepTime.Append(" "); }

                if (minutes.Equals("00")) { minutes = "0"; }
                prepTime.AppendFormat("{0} min", minutes);
            }

            return prepTime.ToString();
        }

        /// <summary>
        /// Builds and stores one recipe. Cook time, URLs and nutrition are always null because the
        /// MXP text supplies none of them.
        /// </summary>
        private void SaveRecipe(Dictionary<string, string> data, List<string> ingredients, List<string> directions,
            List<string> notes, List<string> categories)
        {
            CheckForCancellation();
            CheckRecipeLimit();

            var recipe = context.Recipes.Create();
            recipe.Initialize();
            recipe.Name = StringUtil.CleanAndCollapse(data["name"]);
            recipe.Ingredients = StringUtil.CleanControlChars(string.Join("\n", ingredients));
            // Pieces are concatenated with no separator. For example, "Mix well.", "\n\n" and
            // "Bake." give "Mix well.\n\nBake.", and Trim removes breaks at either end.
            recipe.Directions = StringUtil.CleanControlChars(string.Join("", directions)).Trim();
            // For example, notes " Freezes well" and "Serve hot" become "Freezes well Serve hot".
            recipe.Notes = StringUtil.CleanControlChars(string.Join(" ", notes)).Trim();
            recipe.Servings = data.GetValueOrDefault("servings");
            if (recipe.Servings != null)
            {
                recipe.Servings = StringUtil.CleanAndCollapse(recipe.Servings);
            }
            recipe.Difficulty = null;
            recipe.PrepTime = data.GetValueOrDefault("prep_time");
            if (recipe.PrepTime != null)
            {
                recipe.PrepTime = StringUtil.CleanAndCollapse(recipe.PrepTime);
            }
            recipe.CookTime = null;
            recipe.Source = data.GetValueOrDefault("source");
            if (recipe.Source != null)
            {
                recipe.Source = StringUtil.CleanAndCollapse(recipe.Source);
            }
            recipe.SourceUrl = null;
            recipe.ImageUrl = null;
            recipe.NutritionalInfo = null;
            recipe.Created = DateTime.Now;

            // The recipe is added to the context before categories are attached, and then
            // everything is saved in one step below.
            context.Recipes.Add(recipe);

            foreach (var category in categories)
            {
                AddCategoryToRecipe(category, recipe);
            }

            SaveRecipe(recipe);
        }
    }
}
