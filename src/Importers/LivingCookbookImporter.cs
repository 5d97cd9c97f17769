/*
 * Reads a cookbook XML export forward-only with an XmlReader, turns each Recipe element into a
 * saved recipe and returns how many were saved. Chapter elements are collected into a map from
 * chapter ID to name and parent ID. When the chapters list closes, those chapters' categories are
 * linked to their parents. A Recipe start element resets shared per-recipe accumulators (field
 * map, ingredient, direction and note lists, image), its child elements append to them, and the
 * Recipe end element hands them to SaveRecipe. Chapters must come before the recipes that use
 * them, because a recipe's chapter name is looked up when its start element is read.
 */
using Paprika.Data;
using Paprika.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using System.Xml;

namespace Paprika.Importers
{
    internal class LivingCookbookImporter : RecipeImporter
    {
        /// <summary>
        /// Holds a chapter's raw attributes until all chapters are read, when ParentId is matched
        /// against other chapters' Id values.
        /// </summary>
        private class CategoryInfo
        {
            public string Id { get; set; }
            public string ParentId { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Opens the file read-only and parses it; the stream is disposed once parsing returns or
        /// throws.
        /// </summary>
        public override int ParseFile(string filename)
        {
            using (Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                return ParseDocument(stream);
            }
        }

        /// <summary>
        /// Makes one pass over all nodes, acting only on start and end elements; text nodes are
        /// read explicitly by the cases that need them.
        /// </summary>
        protected int ParseDocument(Stream stream)
        {
            using (XmlReader reader = XmlReader.Create(stream))
            {
                var importCount = 0;

                // Accumulators shared by the element cases. They are replaced at each Recipe start
                // element, so child elements are only expected inside a Recipe.
                Dictionary<string, string> data = null;
                List<string> ingredients = null;
                List<string> directions = null;
                List<string> notes = null;
                BitmapSource image = null;

                // map category IDs to category info
                // we'll need this later to set parents on the categories
                Dictionary<string, CategoryInfo> categoriesInfo = new Dictionary<string, CategoryInfo>();

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            {
                                switch (reader.Name)
                                {
                                    case "CookbookChapter":
                                        {
                                            var id = reader.GetAttribute("ID");
                                            var name = reader.GetAttribute("Name");
                                            var parentId = reader.GetAttribute("ParentChapterID");

                                            // A repeated chapter ID replaces the earlier entry, so
                                            // the last definition wins.
                                            categoriesInfo[id] = new CategoryInfo { Id = id, ParentId = parentId, Name = name };
                                        }
                                        break;

                                    case "Recipe":
                                        {
                                            // Fresh collections and a cleared image for each
                                            // recipe keep values from the previous recipe out of
                                            // this one.
                                            data = new Dictionary<string, string>();
                                            ingredients = new List<string>();
                                            directions = new List<string>();
                                            notes = new List<string>();
                                            image = null;
                                            
                                            // parse basic recipe info
                                            data["name"] = reader.GetAttribute("Name");
                                            // ParseDifficulty maps the numeric level to a word,
                                            // for example "3" to "Medium"; unparseable values
                                            // store null.
                                            data["difficulty"] = ParseDifficulty(reader.GetAttribute("DegreeOfDifficulty"));
                                            data["source"] = reader.GetAttribute("Source");
                                            data["source_url"] = reader.GetAttribute("WebPage");
                                            // Times arrive as whole minutes and are stored as
                                            // formatted strings, so "95" becomes 1 hour 35
                                            // minutes.
                                            data["prep_time"] = ParseTime(reader.GetAttribute("PreparationTime"));
                                            data["cook_time"] = ParseTime(reader.GetAttribute("CookingTime"));
                                            data["servings"] = reader.GetAttribute("Servings");
                                            // Kept as the raw comma-separated list; SaveRecipe
                                            // splits it into extra categories.
                                            data["recipe_types"] = reader.GetAttribute("RecipeTypes");

                                            // author's comments
                                            var comments = reader.GetAttribute("Comments");
                                            if (comments != null)
                                            {
                                                comments = comments.Trim();
                                                if (comments.Length > 0)
                                                {
                                                    notes.Add(comments);
                                                }
                                            }

                                            // category
                                            var chapterId = reader.GetAttribute("CookbookChapterID");
                                            if (chapterId != null)
                                            {
                                                // An ID with no chapter seen so far leaves
                                                // "categories" unset, so the recipe gets no chapter
                                                // category.
                                                var chapterInfo = categoriesInfo.GetValueOrDefault(chapterId);
                                                if (chapterInfo != null)
                                                {
                                                    data["categories"] = chapterInfo.Name;
                                                }
                                            }
                                        }
                                        break;
                                    case "RecipeImage":
                                        {
                                            // only import image if we don't have one (probably not possible, but just in case...)
                                            if (image == null)
                                            {
                                                // The first image element of a recipe wins, and
                                                // later ones are ignored until the next Recipe
                                                // resets image.
                                                image = ParseImage(reader);
                                            }
                                        }
                                        break;

                                    case "ProcedureText":
                                        {
                                            // Moves onto the element's text node, whose Value is
                                            // the step text. A self-closing step has no text node.
                                            if (!reader.IsEmptyElement)
                                            {
                                                reader.Read();
                                                directions.Add(reader.Value);
                                            }
                                        }
                                        break;

                                    case "RecipeNutrition":
                                        {
                                            var nutrients = new List<string>();
                                            // Every nutrient is an attribute of this one element
                                            // and is emitted in this fixed order. Empty or absent
                                            // attributes are skipped, and the true flag appends
                                            // grams, so TotalFat="12" yields "Total Fat: 12g"
                                            // while Calories="250" yields "Calories: 250".
                                            ParseNutrient(reader, "Amount Per", "ServingSize", false, nutrients);
                                            ParseNutrient(reader, "Calories", "Calories", false, nutrients);
                                            ParseNutrient(reader, "Total Fat", "TotalFat", true, nutrients);
                                            ParseNutrient(reader, "Saturated Fat", "SaturatedFat", true, nutrients);
                                            ParseNutrient(reader, "Cholesterol", "Cholesterol", true, nutrients);
                                            ParseNutrient(reader, "Sodium", "Sodium", true, nutrients);
                                            ParseNutrient(reader, "Potassium", "Potassium", true, nutrients);
                                            ParseNutrient(reader, "Total Carbohydrate", "TotalCarbohydrate", true, nutrients);
                                            ParseNutrient(reader, "Fiber", "Fiber", true, nutrients);
                                            ParseNutrient(reader, "Sugar", "Sugar", true, nutrients);
                                            ParseNutrient(reader, "Protein", "Protein", true, nutrients);

                                            // Lines are newline-separated. With no nutrient
                                            // attributes this stores an empty string, and a second
                                            // nutrition element would overwrite the first.
                                            data["nutritional_info"] = string.Join("\n", nutrients);
                                        }
                                        break;

                                    case "RecipeIngredient":
                                        {
                                            var quantity = reader.GetAttribute("Quantity");
                                            var unit = reader.GetAttribute("Unit");
                                            var item = reader.GetAttribute("Ingredient");
                                            var heading = reader.GetAttribute("Heading");
                                            var components = new List<string>();

                                            // Quantity, unit and ingredient are trimmed and the
                                            // blank or missing ones dropped before joining with
                                            // single spaces, so Quantity="1 ", Unit="" and
                                            // Ingredient="flour" give "1 flour".
                                            var parts = new List<string>();
                                            parts.Add(quantity);
                                            parts.Add(unit);
                                            parts.Add(item);
                                            foreach (var part in parts) {
                                                if (part != null && part.Trim().Length > 0)
                                                {
                                                    components.Add(part.Trim());
                                                }
                                            }

                                            if (components.Count > 0)
                                            {
                                                var result = string.Join(" ", components);
                                                // A Heading of exactly "Y" marks a section title,
                                                // which gets a trailing colon, as in "For the
                                                // sauce:". A line whose three parts are all blank is
                                                // not added at all.
                                                ingredients.Add("Y".Equals(heading) ? result + ":" : result);
                                            }
                                        }
                                        break;

                                    case "RecipeAuthorNote":
                                        {
                                            // Uses the same text-node read as procedure steps;
                                            // whitespace-only notes are dropped.
                                            if (!reader.IsEmptyElement)
                                            {
                                                reader.Read();
                                                var note = reader.Value;
                                                if (note != null && note.Trim().Length > 0)
                                                {
                                                    notes.Add(note.Trim());
                                                }
                                            }
                                        }
                                        break;

                                    case "RecipeReview":
                                        {
                                            // Stored as the raw string and clamped to 0..5 later
                                            // by ParseRating. With several reviews the last rating
                                            // wins, while every review text is appended to the
                                            // notes.
                                            data["rating"] = reader.GetAttribute("Rating");
                                            if (!reader.IsEmptyElement)
                                            {
                                                reader.Read();
                                                var review = reader.Value;
                                                if (review != null && review.Trim().Length > 0)
                                                {
                                                    notes.Add(review.Trim());
                                                }
                                            }
                                        }
                                        break;
                                }
                            }
                            break;

                        case XmlNodeType.EndElement:
                            {
                                switch (reader.Name)
                                {
                                    case "Recipe":
                                        // Saving happens on the end element, after all children
                                        // have filled the accumulators. XmlReader produces no
                                        // EndElement node for a self-closing Recipe element, so
                                        // such a recipe is never saved or counted.
                                        SaveRecipe(data, ingredients, directions, notes, image);
                                        importCount++;
                                        break;
                                    case "CookbookChapters":
                                        // Parent links can only be resolved once every chapter is
                                        // known, which is why this waits for the chapters list to
                                        // close.
                                        FinishParsingCategories(categoriesInfo);
                                        break;
                                }
                            }
                            break;
                    }
                }
                return importCount;
            }
        }

        /// <summary>
        /// Works in two passes. The first maps each chapter ID to the category GetCategory returns
        /// for its name, and the second gives each child category its parent through those IDs. A
        /// ParentId of "0" or empty means top level. A parent is only set on a category that has
        /// none yet, so an existing parent is kept, and each change is saved at once. Chapters
        /// whose name yields no category take part in the linking on neither side.
        /// </summary>
        private void FinishParsingCategories(Dictionary<string, CategoryInfo> categoriesInfo)
        {
            // goes through known imported categories and 
            // fixes up the parent/child relationships

            CheckForCancellation();

            // previously-imported category IDs -> categoy objects 
            Dictionary<string, RecipeCategory> categoriesById = new Dictionary<string, RecipeCategory>();
            foreach (CategoryInfo categoryInfo in categoriesInfo.Values)
            {
                var category = GetCategory(categoryInfo.Name);
                if (category != null)
                {
                    categoriesById[categoryInfo.Id] = category;
                }
            }

            // set parents
            foreach (CategoryInfo categoryInfo in categoriesInfo.Values)
            {
                if (!string.IsNullOrEmpty(categoryInfo.ParentId) && categoryInfo.ParentId != "0")
                {
                    var child = categoriesById.GetValueOrDefault(categoryInfo.Id);
                    var parent = categoriesById.GetValueOrDefault(categoryInfo.ParentId);
                    if (child != null && parent != null && child.Parent == null)
                    {
                        child.Parent = parent;
                        context.SaveChanges();
                    }
                }
            }
        }
        
        /// <summary>
        /// Non-numeric or missing ratings become 0, and numbers are clamped to 0..5, so "7" gives 5
        /// and "-2" gives 0.
        /// </summary>
        private int ParseRating(string ratingString)
        {
            int rating;
            if (!int.TryParse(ratingString, out rating))
            {
                return 0;
            }
            return Math.Max(Math.Min(rating, 5), 0);
        }

        /// <summary>
        /// Splits a minute count into hours and minutes, so "95" gives 1 and 35. A null or
        /// non-integer string yields null, leaving the recipe field unset.
        /// </summary>
        private string ParseTime(string timeString)
        {
            int minutes;
            if (!int.TryParse(timeString, out minutes))
            {
                return null;
            }
            int hours = minutes / 60;
            minutes = minutes % 60;
            return Paprika.Utils.StringUtil.TimeString(hours, minutes);
        }

        /// <summary>
        /// Levels 1–2 are Easy, 3 is Medium and 4–5 are Hard; anything else, including 0 or
        /// non-numbers, gives null.
        /// </summary>
        private string ParseDifficulty(string difficultyString)
        {
            int index;
            if (!int.TryParse(difficultyString, out index))
            {
                return null;
            }
            switch (index)
            {
                case 1: case 2: return "Easy";
                case 3: return "Medium";
                case 4: case 5: return "Hard"; 
                default: return null;
            }
        }

        /// <summary>
        /// Decodes only images whose dt:dt attribute is bin.base64 in any letter case, taking the
        /// next node as the base64 text. A malformed payload raises FormatException out of the
        /// parse. The method is virtual, so a subclass can replace the decoding.
        /// </summary>
        protected virtual BitmapSource ParseImage(XmlReader reader)
        {
            string dataType = reader.GetAttribute("dt:dt");
            if (dataType != null && dataType.Equals("bin.base64", StringComparison.OrdinalIgnoreCase))
            {
                reader.Read();
                string text = reader.Value;
                if (text != null)
                {
                    return Paprika.Utils.BitmapUtil.CreateFromBytes(Convert.FromBase64String(text));
                }
            }
            return null;
        }

        private void ParseNutrient(XmlReader reader, string label, string attribute, bool grams, List<string> nutrients)
        {
            var quantity = reader.GetAttribute(attribute);
            if (!string.IsNullOrEmpty(quantity))
            {
                // Produces "label: quantity" with an optional "g" suffix, using the quantity
                // string as given.
                nutrients.Add(string.Format("{0}: {1}{2}", label, quantity, grams ? "g" : ""));
            }
        }

        /// <summary>
        /// Called once per Recipe end element. Cancellation and the recipe limit are checked before
        /// anything is created, so stopping here leaves no partial recipe. Ingredients are joined
        /// one per line, while directions and notes are separated by blank lines.
        /// </summary>
        private void SaveRecipe (
            Dictionary<string, string> data,
            List<string> ingredients, 
            List<string> directions, 
            List<string> notes, 
            BitmapSource image)
        {
            CheckForCancellation();

            CheckRecipeLimit();

            // create a recipe
            Paprika.Data.Recipe recipe = context.Recipes.Create();
            recipe.Initialize();

            // basic info
            recipe.Name = data["name"].CleanAndCollapse();
            recipe.Ingredients = string.Join("\n", ingredients).CleanControlChars();
            recipe.Directions = string.Join("\n\n", directions).CleanControlChars();
            recipe.Notes = string.Join("\n\n", notes).CleanControlChars();

            // extra details
            recipe.Servings = data.GetValueOrDefault("servings");
            recipe.Difficulty = data.GetValueOrDefault("difficulty");
            recipe.PrepTime = data.GetValueOrDefault("prep_time");
            recipe.CookTime = data.GetValueOrDefault("cook_time");
            recipe.Source = data.GetValueOrDefault("source");
            recipe.SourceUrl = data.GetValueOrDefault("source_url");
            recipe.NutritionalInfo = data.GetValueOrDefault("nutritional_info");
            recipe.Rating = ParseRating(data.GetValueOrDefault("rating"));
            recipe.Created = DateTime.Now;

            // Optional fields are cleaned only when present, so absent values stay null.
            if (recipe.Servings != null)
            {
                recipe.Servings = recipe.Servings.CleanAndCollapse();
            }
            if (recipe.Difficulty != null)
            {
                recipe.Difficulty = recipe.Difficulty.CleanAndCollapse();
            }
            if (recipe.PrepTime != null)
            {
                recipe.PrepTime = recipe.PrepTime.CleanAndCollapse();
            }
            if (recipe.CookTime != null)
            {
                recipe.CookTime = recipe.CookTime.CleanAndCollapse();
            }
            if (recipe.Source != null)
            {
                recipe.Source = recipe.Source.CleanAndCollapse();
            }
            if (recipe.SourceUrl != null)
            {
                recipe.SourceUrl = recipe.SourceUrl.CleanAndCollapse();
            }
            if (recipe.NutritionalInfo != null)
            {
                recipe.NutritionalInfo = recipe.NutritionalInfo.CleanControlChars();
            }

            if (image != null)
            {
                recipe.SetPhoto(SavePhoto(image));
            }
            
            // The recipe is added to the context before categories are attached and before the
            // final save.
            context.Recipes.Add(recipe);

            // one category per recipe
            string category = data.GetValueOrDefault("categories");
            if (category != null)
            {
                AddCategoryToRecipe(category, recipe);
            }

            // parse recipe types for categories (could be multiple)
            string types = data.GetValueOrDefault("recipe_types");
            if (types != null)
            {
                // Types are split on commas and trimmed, so "Dessert, ,Cake" adds Dessert and Cake
                // and skips the blank entry.
                foreach (string type in types.Split(','))
                {
                    if (type.Trim().Length > 0)
                    {
                        AddCategoryToRecipe(type.Trim(), recipe);
                    }
                }
            }

            // Hands the finished recipe to the single-argument SaveRecipe overload.
            SaveRecipe(recipe);
        }
    }
}
