/*
 * Renders recipes as standalone HTML pages plus a linked index, written under an export folder.
 * ExportRecipes sorts recipes by trimmed name and gives each one a unique file name. When
 * exporting to disk it copies photos, writes each page built by HtmlForRecipe, and finally writes
 * index.html from the collected name map. A page is built in order: inline styles sized to the
 * photo, an info box with photo, title, rating, categories and details, then ingredients and text
 * sections, and an optional signature. Destinations other than Export embed images as base64.
 * Email output also shrinks photos, narrows margins and drops outbound links.
 */
using Paprika.Data;
using Paprika.Misc;
using Paprika.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.UI;

namespace Paprika.Exporters {
    /// <summary>
    /// Progress, cancellation and error reporting come from the base exporter. Every render reads
    /// the current options.
    /// </summary>
    public class HtmlExporter : RecipeExporter {
        private const string ITEMPROP = "itemprop";
        /// <summary>
        /// The root folder: the Recipes and Images subfolders and index.html are created under it.
        /// It is optional in the constructor, but ExportRecipes needs it, because Path.Combine
        /// throws on null.
        /// </summary>
        private string _exportLocation;
        private HtmlOptions _options;

        public HtmlExporter(HtmlOptions options, string exportLocation = null) {
            _exportLocation = exportLocation;
            _options = options;
        }

        public override bool ExportRecipes(IEnumerable<Recipe> recipes) {
            var numRecipesExported = 0;
            try {
                var recipeDir = Directory.CreateDirectory(Path.Combine(_exportLocation, "Recipes"));
                var imageDir = Directory.CreateDirectory(Path.Combine(_exportLocation, "Images"));
                // Pairs each recipe with its display name, using Untitled for a null or blank
                // name. Sorting by that name makes equal names adjacent, which the duplicate check
                // below relies on.
                var recipesSorted = recipes.Select(r => new Tuple<string, Recipe>((r.Name == null || r.Name.Trim().Length == 0) ? "Untitled" : r.Name.Trim(), r)).OrderBy(f => f.Item1).ToList();
                CancellationToken.ThrowIfCancellationRequested();

                string lastRecipeFilename = null;
                int lastModifier = 0;
                Dictionary<string, string> recipeFiles = new Dictionary<string, string>();
                // Setting TotalRecipes raises a "0 of N" progress message before any file is
                // written.
                TotalRecipes = recipes.Count();

                foreach (var r in recipesSorted) {
                    CancellationToken.ThrowIfCancellationRequested();

                    var baseName = r.Item1;
                    var outputFilename = FileUtil.Sanitize(baseName);
                    // Only the previous recipe's sanitized name is compared, ignoring case, and
                    // lastModifier counts the run. Three recipes named Soup become Soup.html, Soup
                    // (1).html and Soup (2).html.
                    if (lastRecipeFilename != null && outputFilename.ToLower() == lastRecipeFilename.ToLower()) {
                        lastModifier += 1;
                        outputFilename = string.Format("{0} ({1})", outputFilename, lastModifier);
                    } else {
                        lastModifier = 0;
                    }
                    outputFilename = string.Format("{0}.html", outputFilename);

                    var imageFilename = r.Item2.Photo;
                    // Photos are copied only for disk export, keeping the recipe's Photo file
                    // name, because those pages reference ../Images/ instead of embedding the
                    // data. An existing copy is overwritten.
                    if (_options.ExportDestination == HtmlOptions.Destination.Export && imageFilename != null) {
                        var imagePath = Path.Combine(imageDir.FullName, imageFilename);
                        File.Copy(r.Item2.PhotoPath, imagePath, true);
                    }

                    string html = HtmlForRecipe(r.Item2);
                    File.WriteAllText(Path.Combine(recipeDir.FullName, outputFilename), html, Encoding.UTF8);
                    // Maps the page's file name to its display name; the index builds its link
                    // list from this.
                    recipeFiles[outputFilename] = baseName;

                    // Stores the sanitized base name, not the suffixed one. The next duplicate is
                    // then still recognised and the counter keeps rising.
                    lastRecipeFilename = FileUtil.Sanitize(r.Item1);
                    NumberOfRecipesProcessed = ++numRecipesExported;
                }

                // The index is written only after every page. An export that is canceled or fails
                // midway leaves the pages already written but no index.html.
                CancellationToken.ThrowIfCancellationRequested();
                File.WriteAllText(Path.Combine(_exportLocation, "index.html"), HtmlForIndexFile(recipeFiles), Encoding.UTF8);
            } catch (OperationCanceledException) {
                Console.WriteLine("Export canceled");
                return false;
            } catch(Exception e) {
                Console.WriteLine($"HTML Export Error: {e.Message}");
                OnError(e);
                return false;
            }

            UpdateStatusMessage($"Exported {numRecipesExported} recipes.");
            return true;
        }

        /// <summary>
        /// Builds the index page. It holds the shared styles only (isIndex true), a header with the
        /// entry count, and one list item per entry. Each item links Recipes/ plus the file name
        /// and shows the HTML-encoded display name. Items follow the dictionary's enumeration
        /// order.
        /// </summary>
        public string HtmlForIndexFile(Dictionary<string, string> recipeFiles)
        {
            var ret = new StringWriter();
            using (var writer = new HtmlTextWriter(ret)) {
                writer.RenderBeginTag(HtmlTextWriterTag.Html);
                writer.RenderBeginTag(HtmlTextWriterTag.Head);
                // HtmlTextWriter queues AddAttribute calls for the next RenderBeginTag. Each
                // attribute must therefore be added just before the tag it belongs to.
                writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/css");
                writer.RenderBeginTag(HtmlTextWriterTag.Style);
                writer.Write(GetStyles(true));
                writer.RenderEndTag();
                writer.RenderEndTag();
                writer.RenderBeginTag(HtmlTextWriterTag.Body);

                AddHeader(writer, $"Recipes ({recipeFiles.Count})");
                writer.RenderBeginTag(HtmlTextWriterTag.Ul);

                foreach (var recipeFile in recipeFiles) {
                    writer.RenderBeginTag(HtmlTextWriterTag.Li);
                    var href = $"Recipes/{recipeFile.Key}";
                    writer.AddAttribute(HtmlTextWriterAttribute.Href, href);
                    writer.RenderBeginTag(HtmlTextWriterTag.A);
                    writer.WriteEncodedText(recipeFile.Value);
                    writer.RenderEndTag();
                    writer.RenderEndTag();
                }
                writer.RenderEndTag();

                writer.RenderEndTag();
                writer.RenderEndTag();
            }
            return ret.ToString();
        }

        public string HtmlForRecipe(Recipe recipe)
        {
            var ret = new StringWriter();
            using (var writer = new HtmlTextWriter(ret)) {
                writer.RenderBeginTag(HtmlTextWriterTag.Html);
                writer.RenderBeginTag(HtmlTextWriterTag.Head);
                writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/css");
                writer.RenderBeginTag(HtmlTextWriterTag.Style);

                // A photo is shown only when the options allow images and the recipe has a photo
                // path. If the bitmap then fails to load, photoAvailable is cleared and no img tag
                // is written.
                bool photoAvailable = _options.IncludeImage && recipe.PhotoPath != null;
                bool largeImages = photoAvailable && (_options.ExportDestination != HtmlOptions.Destination.Email);
                int photoWidth = 0, photoHeight = 0;
                if (photoAvailable) {
                    // Scales the longer side down to 140 px, or 90 px for email, keeping the
                    // aspect ratio; images within the limit keep their own size. For example,
                    // 400x300 with a 140 limit gives ratio 0.35 and a 140x105 image. A square
                    // image goes to the else branch and becomes 140x140.
                    int maxDimension = largeImages ? 140 : 90;
                    var source = BitmapUtil.CreateFromFile(recipe.PhotoPath);
                    if (source != null) {
                        if (source.PixelWidth > maxDimension || source.PixelHeight > maxDimension) {
                            var longer = source.PixelWidth > source.PixelHeight ? source.PixelWidth : source.PixelHeight;
                            var ratio = (double)maxDimension / longer;
                            if (source.PixelWidth > source.PixelHeight) {
                                photoWidth = maxDimension;
                                photoHeight = (int)Math.Round(source.PixelHeight * ratio);
                            } else {
                                photoWidth = (int)Math.Round(source.PixelWidth * ratio);
                                photoHeight = maxDimension;
                            }
                        } else {
                            photoWidth = source.PixelWidth;
                            photoHeight = source.PixelHeight;
                        }
                    } else {
                        photoAvailable = false;
                    }
                }
                // The styles sit inside head, so the photo is measured before the body is written.
                // Width and height stay 0 when no photo is shown.
                writer.Write(GetStyles(false, photoWidth, photoHeight));

                writer.RenderEndTag();
                writer.RenderEndTag();

                // itemscope and itemtype on body mark the page as recipe microdata, and the
                // itemprop attributes below fill in its fields.
                writer.AddAttribute("itemscope", "");
                writer.AddAttribute("itemtype", "http://data-vocabulary.org/Recipe");
                writer.RenderBeginTag(HtmlTextWriterTag.Body);
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "infobox");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);

                if (photoAvailable) {
                    AddPhoto(writer, recipe);
                }
                AddInfo(writer, recipe);

                writer.RenderEndTag();

                writer.AddAttribute(HtmlTextWriterAttribute.Class, "contentbox");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                AddContent(writer, recipe);
                writer.RenderEndTag();

                // When enabled, appends a paragraph linking back to the application.
                if (_options.Signature) {
                    writer.RenderBeginTag(HtmlTextWriterTag.P);
                    writer.Write("Sent from ");
                    writer.AddAttribute(HtmlTextWriterAttribute.Href, "http://www.recipe-manager.example");
                    writer.RenderBeginTag(HtmlTextWriterTag.A);
                    writer.Write("Paprika Recipe Manager");
                    writer.RenderEndTag();
                    writer.RenderEndTag();
                }

                writer.RenderEndTag();
                writer.RenderEndTag();
            }

            return ret.ToString();
        }

        /// <summary>
        /// Header sizes derive from the base font: FontSize 14 gives a 14px body, an 18px h1 and a
        /// 16px h3. Email uses an 8px body margin, other destinations 40px. The index gets only the
        /// body, h1 and h3 rules. Recipe pages also get layout rules, and the photo size feeds the
        /// img rule.
        /// </summary>
        private string GetStyles(bool isIndex = false, int photoWidth = 0, int photoHeight = 0)
        {
            var sb = new StringBuilder();
            double headerFontSize = _options.FontSize + 4.0;
            double subheaderFontSize = _options.FontSize + 2.0;
            bool emailStyle = _options.ExportDestination == HtmlOptions.Destination.Email;
            sb.Append($"body {{ font-family:HelveticaNeue, Segoe UI, sans-serif; font-size:{_options.FontSize}px; margin:{(emailStyle ? "8" : "40")}px; }}");
            sb.Append("h1 { font-size: " + headerFontSize + "px; font-family: Futura, Segoe UI, Helvetica, sans-serif; font-weight: normal; margin:0; padding:0; } ");
            sb.Append("h3 { margin-top:0; margin-left:0; padding-top:0; text-transform:uppercase; font-weight:bold; color: #d10505; font-size:" + subheaderFontSize + "px; }");
            if (!isIndex) {
                sb.Append(".clear { clear:both; } ");
                sb.Append(".contentbox { clear:both; padding-top:20px; }");
                sb.Append(".recipe_info { padding: 4px 0 0 0; margin:0; } .recipe_info b { text-transform:lowercase; } ");
                sb.Append(".infobox { padding-bottom:20px; width:100%; display:block; }");
                sb.Append(".categories { color: #605D5D; font-style: italic; padding:0 0 4px 0; margin:0; }");
                sb.Append($@"img {{ border:none; float:left; padding-right:10px; margin-right:10px; width:{photoWidth}px; height:{photoHeight}px; }}");
                sb.Append(".rating { padding:0px; margin:0px; color: #d10505; font-size:" + headerFontSize + "px; }");
                sb.Append("ul { list-style-type: none; margin:0 0 0 0; padding: 0 30px 10px 0; clear: left; } ");
                sb.Append("li { padding-bottom: 7px; } ");
            }
            return sb.ToString();
        }

        private void AddPhoto(HtmlTextWriter writer, Recipe recipe)
        {
            // The photo links to the recipe's image URL only when the URL starts with http and the
            // output is not email.
            bool hasImageLink = recipe.ImageUrl != null && recipe.ImageUrl.StartsWith("http") && _options.ExportDestination != HtmlOptions.Destination.Email;
            if (hasImageLink) {
                writer.AddAttribute(HtmlTextWriterAttribute.Href, recipe.ImageUrl);
                writer.RenderBeginTag(HtmlTextWriterTag.A);
            }            
            // Export pages reference the copy made in ExportRecipes by a path relative to the
            // Recipes folder. Every other destination inlines the image as a base64 data URI, so
            // the page carries its own image.
            if (_options.ExportDestination != HtmlOptions.Destination.Export) {
                writer.AddAttribute(HtmlTextWriterAttribute.Src, "data:image/png;base64," + recipe.GenerateBase64EncodedImage());
            } else {
                writer.AddAttribute(HtmlTextWriterAttribute.Src, "../Images/" + recipe.Photo);
            }
            writer.AddAttribute(ITEMPROP, "photo");
            writer.RenderBeginTag(HtmlTextWriterTag.Img);
            writer.RenderEndTag();
            if (hasImageLink) {
                writer.RenderEndTag();
            }
        }

        private void AddInfo(HtmlTextWriter writer, Recipe recipe)
        {
            writer.AddAttribute(ITEMPROP, "name");
            writer.RenderBeginTag(HtmlTextWriterTag.H1);
            // Same Untitled fallback as the file name, so the title matches the index entry.
            writer.WriteEncodedText(string.IsNullOrWhiteSpace(recipe.Name) ? "Untitled" : recipe.Name.Trim());
            writer.RenderEndTag();
            if (recipe.Rating > 0) {
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "rating");
                writer.AddAttribute(ITEMPROP, "rating");
                writer.RenderBeginTag(HtmlTextWriterTag.P);
                // Writes one star per rating point, so a rating of 3 gives three stars. A rating
                // of zero or below writes no rating paragraph.
                writer.Write(new string('★', recipe.Rating));
                writer.RenderEndTag();
            }

            // The categories paragraph is always written, even when the category string is empty.
            var catString = Paprika.Data.RecipeCategory.CategoriesToString(recipe.Categories);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "categories");
            writer.AddAttribute(ITEMPROP, "categories");
            writer.RenderBeginTag(HtmlTextWriterTag.P);
            writer.WriteEncodedText(catString);
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "recipe_info");
            writer.RenderBeginTag(HtmlTextWriterTag.P);

            // Each detail appears only when present: a bold label, then the trimmed, encoded
            // value, followed by a space that separates it from the next detail.
            if(!string.IsNullOrWhiteSpace(recipe.PrepTime)) {
                writer.RenderBeginTag(HtmlTextWriterTag.B);
                writer.Write("Prep ");
                writer.RenderEndTag();
                writer.AddAttribute(ITEMPROP, "prepTime");
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.WriteEncodedText(recipe.PrepTime.Trim() + " ");
                writer.RenderEndTag();
            }
            if (!string.IsNullOrWhiteSpace(recipe.CookTime)) {
                writer.RenderBeginTag(HtmlTextWriterTag.B);
                writer.Write("Cook ");
                writer.RenderEndTag();
                writer.AddAttribute(ITEMPROP, "cookTime");
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.WriteEncodedText(recipe.CookTime.Trim() + " ");
                writer.RenderEndTag();
            }
            if (!string.IsNullOrWhiteSpace(recipe.Servings)) {
                writer.RenderBeginTag(HtmlTextWriterTag.B);
                writer.Write("Makes ");
                writer.RenderEndTag();
                writer.AddAttribute(ITEMPROP, "yield");
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                // The check uses Servings, but the text written is ScaledServings.
                writer.WriteEncodedText(recipe.ScaledServings + " ");
                writer.RenderEndTag();
            }
            if (!string.IsNullOrWhiteSpace(recipe.Difficulty)) {
                writer.RenderBeginTag(HtmlTextWriterTag.B);
                writer.Write("Difficulty ");
                writer.RenderEndTag();
                writer.AddAttribute(ITEMPROP, "difficulty");
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.WriteEncodedText(recipe.Difficulty.Trim() + " ");
                writer.RenderEndTag();
            }
            if (!string.IsNullOrWhiteSpace(recipe.Source) || !string.IsNullOrWhiteSpace(recipe.SourceUrl)) {
                writer.RenderBeginTag(HtmlTextWriterTag.B);
                writer.Write("Source ");
                writer.RenderEndTag();
                // The link text prefers the Source name and falls back to the URL.
                var linkText = string.IsNullOrWhiteSpace(recipe.Source) ? recipe.SourceUrl : recipe.Source;
                linkText = linkText.Trim();
                // The href and the tag choice use the same condition. An anchor always gets its
                // link, otherwise a plain span is written, and email never links out.
                if (recipe.SourceUrl != null && _options.ExportDestination != HtmlOptions.Destination.Email) {
                    writer.AddAttribute(HtmlTextWriterAttribute.Href, recipe.SourceUrl);
                }
                writer.AddAttribute(ITEMPROP, "author");
                writer.RenderBeginTag(recipe.SourceUrl != null && _options.ExportDestination != HtmlOptions.Destination.Email ? HtmlTextWriterTag.A : HtmlTextWriterTag.Span);
                writer.WriteEncodedText(linkText);
                writer.RenderEndTag();
            }
            writer.RenderEndTag();
        }

        private void AddContent(HtmlTextWriter writer, Recipe recipe)
        {
            if (!string.IsNullOrWhiteSpace(recipe.ScaledIngredients)) {
                // Splits on LF or CRLF, so both line-ending styles give one entry per line.
                var ingredients = Regex.Split(recipe.ScaledIngredients, "\r?\n");
                AddIngredients(writer, ingredients);
            }
            // Each text section is written only when non-blank, under its own h3 header and
            // microdata property.
            if (!string.IsNullOrWhiteSpace(recipe.Directions))
                AddHeaderedContent(writer, "Directions", recipe.Directions, "instructions");
            if (!string.IsNullOrWhiteSpace(recipe.Notes))
                AddHeaderedContent(writer, "Notes", recipe.Notes, "notes");
            if (!string.IsNullOrWhiteSpace(recipe.NutritionalInfo))
                AddHeaderedContent(writer, "Nutrition", recipe.NutritionalInfo, "nutrition");
        }

        private void AddHeader(HtmlTextWriter writer, string header)
        {
            writer.RenderBeginTag(HtmlTextWriterTag.H3);
            writer.Write(header);
            writer.RenderEndTag();
        }

        private void AddHeaderedContent(HtmlTextWriter writer, string header, string content, string itemPropValue)
        {
            AddHeader(writer, header);
            writer.AddAttribute(ITEMPROP, itemPropValue);
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            // The result of HtmlForText goes out through Write, as is, not encoded.
            writer.Write(PaprikaHtml.HtmlForText(content));
            writer.RenderEndTag();
        }

        /// <summary>
        /// Each trimmed, non-empty line becomes a list item, and a blank line becomes a br inside
        /// the list.
        /// </summary>
        private void AddIngredients(HtmlTextWriter writer, string[] ingredients)
        {
            AddHeader(writer, "Ingredients");
            writer.AddAttribute(ITEMPROP, "ingredients");
            writer.RenderBeginTag(HtmlTextWriterTag.Ul);

            var amountRegex = PaprikaHtml.IngredientRegex;
            foreach (var rawIngredient in ingredients) {
                var ingredientText = rawIngredient.Trim();
                if (ingredientText.Length > 0) {
                    // A line ending in a colon is written as a bold section header, without any
                    // amount split.
                    if (ingredientText.EndsWith(":")) {
                        writer.AddAttribute(ITEMPROP, "ingredientHeader");
                        writer.RenderBeginTag(HtmlTextWriterTag.Li);
                        writer.RenderBeginTag(HtmlTextWriterTag.B);
                        writer.WriteEncodedText(ingredientText);
                        writer.RenderEndTag();
                    } else {
                        writer.AddAttribute(ITEMPROP, "ingredient");
                        writer.RenderBeginTag(HtmlTextWriterTag.Li);
                        // The regex runs on the untrimmed line. On a match, group 1 is written
                        // bold as the amount and group 2 follows as plain text. With no match, or
                        // an empty amount, the whole line is written plain.
                        var m = amountRegex.Match(rawIngredient);
                        var found = m.Success;
                        var amounts = found ? m.Groups[1].Value : "";
                        var ingredient = found ? m.Groups[2].Value : rawIngredient;
                        if (amounts.Length > 0) {
                            writer.RenderBeginTag(HtmlTextWriterTag.B);
                            writer.WriteEncodedText(amounts);
                            writer.RenderEndTag();
                            writer.WriteEncodedText(ingredient);
                        } else {
                            writer.WriteEncodedText(ingredient);
                        }
                    }
                    // Closes the li opened in either branch above.
                    writer.RenderEndTag();
                } else {
                    writer.WriteBreak();
                }
            }
            writer.RenderEndTag();
        }
    }
}
