/*
 * Imports one exported Paprika recipe. The file bytes are decompressed, or read as plain UTF-8
 * text when decompression throws. The text is then parsed as a JSON object whose fields are
 * cleaned and copied onto a new recipe. A base64 photo, a rating and a categories array are
 * optional. ProcessRecipe is protected so the archive importer can feed it one stream per entry.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Paprika.Data;
using Paprika.Utils;

namespace Paprika.Importers
{
    class PaprikaRecipeImporter : RecipeImporter
    {
        public override int ParseFile(string filename)
        {
            using (Stream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                ProcessRecipe(fileStream);
            }
            // Reports one recipe whenever ProcessRecipe returns; failures surface as exceptions
            // instead of a count of zero.
            return 1;
        }

        protected void ProcessRecipe(Stream stream)
        {
            // Checked before the stream is read, so a cancelled or over-limit import stops without
            // consuming this entry.
            CheckForCancellation();
            CheckRecipeLimit();

            byte[] fileBytes = stream.ToBytes();

            string fileContent;

            try
            {
                // Any exception from decompression falls back to reading the raw bytes as text.
                fileContent = StringUtil.Decompress(fileBytes);
            }
            catch (Exception)
            {
                // Version 1 recipes are not compressed so ignore the exception                
                fileContent = System.Text.Encoding.UTF8.GetString(fileBytes);
            }

            JObject recipeContent = JObject.Parse(fileContent);
            Recipe recipe = context.Recipes.Create();
            recipe.Initialize();

            // A missing key casts to a null string, and that null is passed on to the cleaning
            // helpers below.
            string name = (string)recipeContent["name"];
            string cookTime = (string)recipeContent["cook_time"];
            string prepTime = (string)recipeContent["prep_time"];
            string difficulty = (string)recipeContent["difficulty"];
            string servings = (string)recipeContent["servings"];
            string ingredients = (string)recipeContent["ingredients"];
            string directions = (string)recipeContent["directions"];
            string notes = (string)recipeContent["notes"];
            string nutritionalInfo = (string)recipeContent["nutritional_info"];
            string source = (string)recipeContent["source"];
            string sourceUrl = (string)recipeContent["source_url"];

            recipe.Name = StringUtil.CleanAndCollapse(name);
            recipe.CookTime = StringUtil.CleanAndCollapse(cookTime);
            recipe.PrepTime = StringUtil.CleanAndCollapse(prepTime);
            recipe.Difficulty = StringUtil.CleanAndCollapse(difficulty);
            recipe.Ingredients = StringUtil.CleanControlChars(ingredients);
            recipe.Directions = StringUtil.CleanControlChars(directions);
            recipe.Notes = StringUtil.CleanControlChars(notes);
            recipe.Source = StringUtil.CleanAndCollapse(source);
            recipe.Servings = StringUtil.CleanAndCollapse(servings);
            recipe.SourceUrl = StringUtil.CleanAndCollapse(sourceUrl);
            // Copied as is, without the cleaning the other text fields get.
            recipe.ImageUrl = (string)recipeContent["image_url"];
            recipe.NutritionalInfo = StringUtil.CleanControlChars(nutritionalInfo);

            try
            {
                // Any failure of the integer cast leaves the rating at 0 instead of aborting the
                // import.
                recipe.Rating = (int)recipeContent["rating"];
            }
            catch
            {
                recipe.Rating = 0;
            }

            if ((string)recipeContent["photo_data"] != null)
            {
                // The base64 text is decoded to raw image bytes and stored through the base class.
                var photoData = Convert.FromBase64String((string)recipeContent["photo_data"]);
                recipe.SetPhoto(SavePhoto(photoData));
            }

            context.Recipes.Add(recipe);

            // Import categories
            if (recipeContent["categories"] is JArray)
            {
                foreach (var categoryEntry in (JArray)recipeContent["categories"])
                {
                    var categoryName = (string)categoryEntry;
                    AddCategoryToRecipe(categoryName, recipe);
                }
            }

            SaveRecipe(recipe);
        }
    }
}
