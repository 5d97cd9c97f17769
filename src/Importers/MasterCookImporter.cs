/*
 * Imports recipes from MasterCook XML exports. ParseFile opens the file and hands the stream to
 * ParseDocument. ParseDocument reads the stream as ISO-8859-1, cuts it into separate XML documents
 * at each declaration-and-DOCTYPE header, and passes each one to ParseXml. ParseXml walks the
 * elements with a forward-only reader and fills per-recipe dictionaries and lists. These are reset
 * at each RcpE start tag and handed to SaveRecipe at its end tag. Ingredient parts from IngR
 * attributes and an optional IPrp child are joined into one line. ParseImage returns null here, so
 * images are read only where a subclass overrides it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using System.Xml;
using Paprika.Utils;

namespace Paprika.Importers
{
    /// <summary>
    /// ParseDocument is protected and ParseImage is virtual, so a subclass can push streams from
    /// another container through the same parsing and supply images from that container.
    /// </summary>
    class MasterCookImporter : RecipeImporter
    {
        /// <summary>
        /// Matches one whole header block, including the whitespace after it. Split therefore
        /// leaves only document bodies. A header at the very start of the file yields an empty
        /// first piece.
        /// </summary>
        private static Regex DocumentHeaderRegex = new Regex(@"<\?xml.*\?>\s*<!DOCTYPE mx2 SYSTEM ""mx2\.dtd"">\s*");

        public override int ParseFile(string filename)
        {
            using (Stream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                return ParseDocument(fileStream);
            }    
        }

        /// <summary>
        /// Returns the sum of the recipe counts from every non-empty piece, so a file with three
        /// documents of one recipe each returns 3.
        /// </summary>
        protected int ParseDocument(Stream stream)
        {
            // MCX files seem to be a series of XML documents separated by "<?xml version="1.0"?> <!DOCTYPE mx2 SYSTEM "mx2.dtd">"
            // The XMLReader does not like this format
            // Therefore, we instead parse each of the XML's individually

            string mcx = new StreamReader(stream, Encoding.GetEncoding("ISO-8859-1")).ReadToEnd();
            string[] xmls = DocumentHeaderRegex.Split(mcx);

            int recipeCount = 0;
            foreach (string xml in xmls)
            {
                // Empty pieces come from a leading header or from two adjacent headers, and they
                // contain no root element to parse.
                if (!string.IsNullOrEmpty(xml))
                {
                    recipeCount += ParseXml(new StringReader(xml));
                }
            }

            return recipeCount;
        }

        /// <summary>
        /// Returns the number of RcpE end tags reached in this document. The locals below hold the
        /// recipe being built, and RcpE replaces all of them, so each recipe starts with empty
        /// collections and no image.
        /// </summary>
        private int ParseXml(StringReader stream)
        {
            using (XmlReader reader = XmlReader.Create(stream))
            {
                int recipeCount = 0;
                Dictionary<string, string> data = null;
                Dictionary<string, string> ingredientData = null;
                List<string> ingredients = null;
                List<string> directions = null;
                List<string> categories = null;
                BitmapSource image = null;

                while (reader.Read())
                {
                    // Set when an ingredient is complete. That happens at once for a self-closing
                    // IngR, or at the IngR end tag after any IPrp child has been read.
                    bool reloopForIngredients = false;

                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        string nodeName = reader.Name;
                        // Element names are compared case-sensitively, so only the exact spellings
                        // below are handled and every other element is skipped.
                        if (nodeName.Equals("RcpE"))
                        {
                            data = new Dictionary<string, string>();
                            ingredients = new List<string>();
                            directions = new List<string>();
                            categories = new List<string>();
                            image = null;
                            data["name"] = reader.GetAttribute("name");

                            string imageFilename = reader.GetAttribute("img");
                            if (imageFilename != null)
                            {
                                // Delegates to the virtual hook; the attribute holds a name that a
                                // subclass can resolve, such as an archive entry.
                                image = ParseImage(imageFilename);
                            }
                        }
                        else if (nodeName.Equals("IngR"))
                        {
                            // A new dictionary per IngR keeps one ingredient's preparation from
                            // leaking into the next.
                            ingredientData = new Dictionary<string, string>();
                            ingredientData["description"] = reader.GetAttribute("name");
                            ingredientData["measurement"] = reader.GetAttribute("unit");
                            ingredientData["quantity"] = reader.GetAttribute("qty");

                            // A self-closing IngR produces no EndElement node, so the line has to
                            // be assembled here or it would never be added.
                            if (reader.IsEmptyElement) { reloopForIngredients = true; }
                        }
                        else if (nodeName.Equals("IPrp"))
                        {
                            // Advances from the start tag to its child text node, whose Value is
                            // the preparation text.
                            reader.Read();
                            ingredientData["preparation"] = reader.Value.Trim();
                        }
                        else if (nodeName.Equals("DirT"))
                        {
                            // Each DirT element adds one piece; SaveRecipe later joins the pieces
                            // with newlines.
                            reader.Read();
                            // Direction pieces are later joined one per line.
                            directions.Add(reader.Value);
                        }
                        else if (nodeName.Equals("Serv"))
                        {
                            data["servings"] = reader.GetAttribute("qty");
                        }
                        else if (nodeName.Equals("PrpT"))
                        {
                            // The elapsed attribute is an hours:minutes value, converted by
                            // ParsePrepTime into text such as "1 hr 30 min".
                            data["prep_time"] = ParsePrepTime(reader.GetAttribute("elapsed"));
                        }
                        else if (nodeName.Equals("TTim"))
                        {
                            data["cook_time"] = ParsePrepTime(reader.GetAttribute("elapsed"));
                        }
                        else if (nodeName.Equals("Srce"))
                        {
                            // Reads the text node inside the element, as for the other
                            // text-bearing elements below.
                            reader.Read();
                            data["source"] = reader.Value;
                        }
                        else if (nodeName.Equals("Nutr"))
                        {
                            reader.Read();
                            data["nutritional_info"] = reader.Value;
                        }
                        else if (nodeName.Equals("Note"))
                        {
                            reader.Read();
                            data["notes"] = reader.Value;
                        }
                        else if (nodeName.Equals("CatT"))
                        {
                            // Each CatT adds one category name; names are matched to or created as
                            // categories only when the recipe is saved.
                            reader.Read();
                            categories.Add(reader.Value);
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        string nodeName = reader.Name;
                        if (nodeName.Equals("IngR"))
                        {
                            reloopForIngredients = true;
                        }
                        else if (nodeName.Equals("RcpE"))
                        {
                            // Uses whatever the RcpE start tag and its children left in the shared
                            // locals, then counts the recipe.
                            SaveRecipe(data, ingredients, directions, categories, image);
                            recipeCount++;
                        }
                    }

                    if (reloopForIngredients)
                    {
                        // Parts absent from the element come back as null and are skipped below.
                        // For example, qty "1", unit "cup", name "flour" and preparation "sifted"
                        // build "1 cup flour, sifted"; with no unit the result is "1 flour,
                        // sifted".
                        string quantity = ingredientData.GetValueOrDefault("quantity");
                        string measurement = ingredientData.GetValueOrDefault("measurement");
                        string description = ingredientData.GetValueOrDefault("description");
                        string preparation = ingredientData.GetValueOrDefault("preparation");

                        StringBuilder ingredient = new StringBuilder();
                        if (!string.IsNullOrEmpty(quantity)) { ingredient.AppendFormat("{0} ", quantity); }
                        if (!string.IsNullOrEmpty(measurement)) { ingredient.AppendFormat("{0} ", measurement); }
                        if (!string.IsNullOrEmpty(description)) { ingredient.AppendFormat("{0}", description); }
                        if (!string.IsNullOrEmpty(preparation)) { ingredient.AppendFormat(", {0}", preparation); }
                        ingredients.Add(ingredient.ToString());
                    }

                }

                return recipeCount;
            }
        }

        /// <summary>
        /// Hook for loading a recipe image from the name in the img attribute; returning null means
        /// the recipe gets no photo.
        /// </summary>
        protected virtual BitmapSource ParseImage(string imageFilename)
        {
            return null;
        }

        /// <summary>
        /// Converts hours:minutes text into readable form, for example "1:30" to "1 hr 30 min" and
        /// "0:45" to "45 min". Blank input or a lone ":" gives null; text without exactly one colon
        /// gives an empty string.
        /// </summary>
        private string ParsePrepTime(string time)
        {
            string trimmedTime = time.Trim();
            if (trimmedTime.Length == 0 || trimmedTime.Equals(":"))
            {
                return null;
            }

            StringBuilder prepTime = new StringBuilder();
            string[] pieces = trimmedTime.Split(new char[]{ ':' });
            if (pieces.Length == 2)
            {
                string hours = pieces[0];
                string minutes = pieces[1];

                // A zero hour is left out entirely, and the space is added only when an hour part
                // was written.
                if (!hours.Equals("0"))
                {
                    prepTime.AppendFormat("{0} hr", hours);
                }

                if (prepTime.Length > 0) { prepTime.Append(" "); }

                // "2:00" becomes "2 hr 0 min" rather than "2 hr 00 min"; other minute values are
                // kept as written.
                if (minutes.Equals("00")) { minutes = "0"; }
                prepTime.AppendFormat("{0} min", minutes);
            }

            return prepTime.ToString();
        }

        /// <summary>
        /// Builds and stores one recipe from the gathered pieces.
        /// </summary>
        private void SaveRecipe(Dictionary<string, string> data, List<string> ingredients, List<string> directions,
            List<string> categories, BitmapSource image)
        {
            // Runs before anything is created, so a cancelled or over-limit import throws without
            // adding this recipe.
            CheckForCancellation();
            CheckRecipeLimit();

            var recipe = context.Recipes.Create();
            recipe.Initialize();
            // Single-line fields go through CleanAndCollapse, while multi-line text only has
            // control characters cleaned.
            recipe.Name = StringUtil.CleanAndCollapse(data["name"]);
            recipe.Ingredients = StringUtil.CleanControlChars(string.Join("\n", ingredients));
            // Direction pieces are joined one per line, and only the outer whitespace is
            // trimmed.
            recipe.Directions = StringUtil.CleanControlChars(string.Join("\n", directions)).Trim();
            // Keys that ParseXml did not fill come back as null and leave the field empty.
            recipe.Notes = data.GetValueOrDefault("notes");
            recipe.Servings = data.GetValueOrDefault("servings");
            recipe.Difficulty = null;
            recipe.PrepTime = data.GetValueOrDefault("prep_time");
            recipe.CookTime = data.GetValueOrDefault("cook_time");
            recipe.Source = data.GetValueOrDefault("source");
            recipe.SourceUrl = data.GetValueOrDefault("source_url");
            recipe.ImageUrl = data.GetValueOrDefault("image_url");
            recipe.NutritionalInfo = data.GetValueOrDefault("nutritional_info");
            recipe.Created = DateTime.Now;

            // Cleaning is applied only to fields that were found, so missing fields stay null.
            if (recipe.PrepTime != null) { recipe.PrepTime = StringUtil.CleanAndCollapse(recipe.PrepTime); }
            if (recipe.CookTime != null) { recipe.CookTime = StringUtil.CleanAndCollapse(recipe.CookTime); }
            if (recipe.Source != null) { recipe.Source = StringUtil.CleanAndCollapse(recipe.Source); }
            if (recipe.Servings != null) { recipe.Servings = StringUtil.CleanAndCollapse(recipe.Servings); }
            if (recipe.SourceUrl != null) { recipe.SourceUrl = StringUtil.CleanAndCollapse(recipe.SourceUrl); }
            if (recipe.Notes != null) { recipe.Notes = StringUtil.CleanControlChars(recipe.Notes); }
            if (recipe.NutritionalInfo != null) { recipe.NutritionalInfo = StringUtil.CleanControlChars(recipe.NutritionalInfo); }

            if (image != null)
            {
                // The base class stores the bitmap and returns a value that SetPhoto attaches to
                // the recipe.
                recipe.SetPhoto(SavePhoto(image));
            }

            context.Recipes.Add(recipe);

            foreach (var category in categories)
            {
                // Blank names are dropped by the base lookup, and existing categories are reused
                // by name.
                AddCategoryToRecipe(category, recipe);
            }

            // Hands off to the base SaveRecipe, which computes the hash and saves the context.
            SaveRecipe(recipe);
        }
    }
}
