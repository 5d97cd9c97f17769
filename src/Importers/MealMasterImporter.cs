/*
 * Imports Meal-Master text exports line by line. A header line starting with MMMMM or ----- that
 * mentions Meal-Master starts fresh collections. Title, Categories and Yield/Servings lines fill
 * fields directly, and the Yield/Servings line also switches to reading ingredients. After at
 * least one ingredient, a blank line switches to directions, and a dashed group header switches
 * back to ingredients. A line made only of M's or only of hyphens ends the recipe. The recipe is
 * saved there if any field was found, so a recipe with no end line is not saved.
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
    class MealMasterImporter : RecipeImporter
    {
        /// <summary>
        /// Matches group headers such as "-----SAUCE-----" or "MMMMM-----FOR THE CRUST=====" and
        /// captures "SAUCE" or "FOR THE CRUST". The group allows only word characters and
        /// whitespace, so a header with punctuation does not match.
        /// </summary>
        private static Regex IngredientHeaderRegex = new Regex(@"(?:M{5,})?-{5,}([\w\s]+)(?:-{5,}|={5,})");

        public override int ParseFile(string filename)
        {
            int count = 0;
            MMfImporterState state = MMfImporterState.None;
            Dictionary<string, string> data = new Dictionary<string, string>();
            List<string> ingredients = new List<string>();
            List<string> directions = new List<string>();
            List<string> categories = new List<string>();

            foreach (var line in File.ReadLines(filename, Encoding.GetEncoding("ISO-8859-1")))
            {
                var cleaned = line.Trim();

                // The start check must come first because a start line also begins with MMMMM or
                // -----, and the end check would otherwise consider it.
                if (IsRecipeStart(cleaned))
                {
                    // Beginning of new recipe
                    data = new Dictionary<string, string>();
                    ingredients = new List<string>();
                    directions = new List<string>();
                    categories = new List<string>();
                }
                else if (IsRecipeEnd(cleaned))
                {
                    // An end marker reached with nothing gathered, such as a stray divider line,
                    // saves nothing and leaves the state alone.
                    if (data.Count > 0)
                    {
                        // End of recipe marked by 5 Ms or 5 hyphens
                        SaveRecipe(data, ingredients, directions, categories);
                        count++;

                        // Reset to a non-reading state
                        state = MMfImporterState.None;
                        data = new Dictionary<string, string>();
                        ingredients = new List<string>();
                        directions = new List<string>();
                        categories = new List<string>();
                    }
                }
                else if (cleaned.StartsWith("Title:"))
                {
                    // Found title of recipe
                    var titleText = Regex.Replace(cleaned, @"Title:\s*", "");
                    data["name"] = titleText;
                }
                else if (cleaned.StartsWith("Categories:"))
                {
                    // Found the categories
                    string[] components = Regex.Split(Regex.Replace(
                        cleaned, @"Categories:\s*", ""),
                        @"\s*,\s*");

                    // For example, "Categories: Main dish, Beef" gives "Main dish" and "Beef",
                    // because the split pattern also absorbs spaces around each comma.
                    foreach (var component in components)
                    {
                        categories.Add(component);
                    }
                }
                else if (cleaned.StartsWith("Yield:") || cleaned.StartsWith("Servings:"))
                {
                    // Found start of ingredients
                    var yieldText = Regex.Replace(cleaned, @"(Yield|Servings):\s*", "");
                    // The text after the label is kept as is, for example "4 servings" from
                    // "Yield: 4 servings".
                    data["servings"] = yieldText;
                    state = MMfImporterState.Ingredients;
                }
                else if (state != MMfImporterState.None)
                {
                    // Blank lines before the first ingredient are ignored, so a gap right after
                    // the Yield line does not end the ingredients.
                    if (cleaned.Length == 0 && ingredients.Count > 0 && state == MMfImporterState.Ingredients)
                    {
                        // Empty line after ingredients starts the directions
                        state = MMfImporterState.Directions;
                    }
                    else
                    {
                        var ingredientHeaderMatch = IngredientHeaderRegex.Match(cleaned);
                        if (ingredientHeaderMatch.Success)
                        {
                            // ----Header----
                            // Found a new ingredient header
                            state = MMfImporterState.Ingredients;

                            // Group headers are kept as ingredient lines; an empty capture adds
                            // nothing but still switches to ingredients.
                            string header = ingredientHeaderMatch.Groups[1].Value;
                            if (header.Length > 0)
                            {
                                // A blank line separates this group from the ingredients before
                                // it.
                                if (ingredients.Count > 0)
                                {
                                    ingredients.Add("");
                                }

                                // A colon is added only if missing, so "SAUCE" becomes the
                                // capitalized form of "SAUCE:".
                                ingredients.Add(StringUtil.Capitalize(header.EndsWith(":") ? header : header + ":"));
                            }
                        }
                        else if (state == MMfImporterState.Ingredients)
                        {
                            // A continuation is a raw line of eleven spaces and a hyphen, and
                            // Substring(12) drops exactly those characters. For example, "
                            // -finely chopped" after "1 onion" gives "1 onion finely chopped".
                            // With no ingredient yet, it becomes a line of its own.
                            if (line.StartsWith("           -"))
                            {
                                // Continuation of ingredient list item
                                string modified = line.Substring(12).Trim();
                                if (ingredients.Count > 0)
                                {
                                    var index = ingredients.Count - 1;
                                    var last = ingredients[index];
                                    ingredients[index] = last + " " + modified;
                                }
                                else
                                {
                                    ingredients.Add(modified);
                                }
                            }
                            else if (cleaned.Length > 0)
                            {
                                // New ingredient line
                                ingredients.Add(Regex.Replace(cleaned, @" {2,}", " "));
                            }
                        }
                        else if (state == MMfImporterState.Directions)
                        {
                            // Capture directions
                            if (cleaned.Length > 0)
                            {
                                // The trailing space lets wrapped lines run together into one
                                // paragraph, and a blank line adds "\n". For example, "Mix well."
                                // and "Bake." give "Mix well. Bake. " before the final trim.
                                directions.Add(cleaned + " ");
                            }
                            else
                            {
                                // Keep track of new paragraphs
                                directions.Add("\n");
                            }
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Expects a trimmed line, for example "MMMMM----- Recipe via Meal-Master". A divider
        /// without the Meal-Master text is not a start.
        /// </summary>
        private bool IsRecipeStart(string stripped)
        {
            return (stripped.StartsWith("MMMMM") || stripped.StartsWith("-----")) && stripped.Contains("Meal-Master");
        }

        /// <summary>
        /// Expects a trimmed line. "MMMMM" and "-----" count as ends, while "-----SAUCE-----" does
        /// not because "SAUCE" remains after the dashes are removed.
        /// </summary>
        private bool IsRecipeEnd(string stripped)
        {
            if (stripped.StartsWith("MMMMM"))
            {
                return Regex.Replace(stripped, @"[M\s]", "").Length == 0;
            }
            else if (stripped.StartsWith("-----"))
            {
                return Regex.Replace(stripped, @"[-\s]", "").Length == 0;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Builds and stores one recipe. Only name, ingredients, directions, servings and
        /// categories come from the file; every other field is set to null.
        /// </summary>
        private void SaveRecipe(Dictionary<string, string> data, List<string> ingredients, List<string> directions,
            List<string> categories)
        {
            CheckForCancellation();
            CheckRecipeLimit();

            var recipe = context.Recipes.Create();
            recipe.Initialize();
            recipe.Name = StringUtil.CleanAndCollapse(data["name"]);
            recipe.Ingredients = StringUtil.CleanControlChars(string.Join("\n", ingredients));
            // Direction pieces already carry their own spaces and newlines, so they are
            // concatenated and only the outer whitespace is trimmed.
            recipe.Directions = StringUtil.CleanControlChars(string.Join("", directions)).Trim();
            recipe.Notes = null;
            recipe.Servings = data.GetValueOrDefault("servings");
            if (recipe.Servings != null)
            {
                recipe.Servings = StringUtil.CleanAndCollapse(recipe.Servings); 
            }
            recipe.Difficulty = null;
            recipe.PrepTime = null;
            recipe.CookTime = null;
            recipe.Source = null;
            recipe.SourceUrl = null;
            recipe.ImageUrl = null;
            recipe.NutritionalInfo = null;
            recipe.Created = DateTime.Now;

            context.Recipes.Add(recipe);

            foreach (var category in categories)
            {
                AddCategoryToRecipe(category, recipe);
            }

            SaveRecipe(recipe);
        }
    }
}
