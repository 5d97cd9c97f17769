/*
 * Checks Recipe behaviour that needs no database. FullRecipe builds a recipe with every exported
 * text field, a rating, a creation time and two categories; the export and hash tests compare
 * against it. Export goes through PaprikarecipesExporter to a zip whose one entry is compressed
 * JSON. The hash test relies on local-only fields leaving GenerateHash unchanged. Scaling and
 * category descendants are checked on small hand-built objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using Paprika.Data;
using Paprika.Exporters;
using Paprika.Utils;
using Xunit;

namespace Paprika.Tests
{
    /// <summary>
    /// The recipe's own rules: export, sync hash, scaling and the category tree.
    /// </summary>
    public class RecipeTests
    {
        /// <summary>
        /// Each call returns a new instance, so a test can change one copy without touching the
        /// baseline.
        /// </summary>
        static Recipe FullRecipe()
        {
            var recipe = new Recipe
            {
                Uid = "R1", Status = "modified", Name = "Bread", CookTime = "30 min", PrepTime = "2 hrs",
                Difficulty = "Easy", Servings = "2 loaves", Ingredients = "500 g flour\n10 g salt", Directions = "Knead.",
                Notes = "Rest overnight.", NutritionalInfo = "Lots of carbs", Source = "Grandma",
                SourceUrl = "http://bread.example/", ImageUrl = "http://bread.example/bread.jpg", Rating = 4,
                Created = new DateTime(2020, 5, 1, 12, 30, 0)
            };
            recipe.Categories.Add(new RecipeCategory { Uid = "C1", Name = "Baking" });
            recipe.Categories.Add(new RecipeCategory { Uid = "C2", Name = "Breakfast" });
            return recipe;
        }

        [Fact]
        public void ExportedRecipeCarriesEveryFieldTheImporterReads()
        {
            var photo = new byte[] { 1, 2, 3, 4 };
            Directory.CreateDirectory(SystemUtil.DatabaseDirectory());
            // The photo file goes into the database directory under the name passed to SetPhoto.
            // The export must carry its bytes as base64 in photo_data.
            File.WriteAllBytes(Path.Combine(SystemUtil.DatabaseDirectory(), "bread.jpg"), photo);
            var recipe = FullRecipe();
            recipe.SetPhoto("bread.jpg");

            var zip = new ZipArchive(new PaprikarecipesExporter().ExportRecipesToMemoryStream(new[] { recipe }));
            var entry = zip.Entries.Single();
            // Each entry is compressed; StringUtil.Decompress turns it back into JSON text.
            var exported = JObject.Parse(StringUtil.Decompress(entry.Open()));

            // The entry is named after the recipe, "Bread", plus the .paprikarecipe extension.
            Assert.Equal("Bread.paprikarecipe", entry.FullName);
            var fields = new Dictionary<string, string>
            {
                { "name", "Bread" }, { "cook_time", "30 min" }, { "prep_time", "2 hrs" }, { "difficulty", "Easy" },
                { "servings", "2 loaves" }, { "ingredients", "500 g flour\n10 g salt" }, { "directions", "Knead." },
                { "notes", "Rest overnight." }, { "nutritional_info", "Lots of carbs" }, { "source", "Grandma" },
                { "source_url", "http://bread.example/" }, { "image_url", "http://bread.example/bread.jpg" },
            };
            foreach (var field in fields)
            {
                Assert.Equal(field.Value, (string)exported[field.Key]);
            }
            Assert.Equal(4, (int)exported["rating"]);
            Assert.Equal(photo, Convert.FromBase64String((string)exported["photo_data"]));
            // Category order in the export is not fixed, so the names are sorted before comparing.
            Assert.Equal(new[] { "Baking", "Breakfast" }, exported["categories"].ToObject<string[]>().OrderBy(n => n));
        }

        [Fact]
        public void HtmlIndexShowsRecipeNamesAsText()
        {
            var exporter = new HtmlExporter(new HtmlOptions { ExportDestination = HtmlOptions.Destination.Export, FontSize = 14 });

            var html = exporter.HtmlForIndexFile(new Dictionary<string, string> { { "Fish and Chips.html", "Fish & Chips <b>deluxe</b>" } });

            // The dictionary maps file name to recipe name. "&", "<" and ">" in the name must be
            // escaped, so markup in a name shows as text.
            Assert.Contains(">Fish &amp; Chips &lt;b&gt;deluxe&lt;/b&gt;</a>", html);
        }

        [Fact]
        public void HashChangesWithEveryPushedFieldOnly()
        {
            var recipe = FullRecipe();
            var hash = recipe.GenerateHash();

            // Id, Status and the stored HashValue are local bookkeeping and must not move the
            // hash. Reversing the category order must not either.
            recipe.Id = 12;
            recipe.Status = "unmodified";
            recipe.HashValue = "old";
            Assert.Equal(hash, recipe.GenerateHash());
            var reordered = FullRecipe();
            reordered.SetCategories(reordered.Categories.Reverse().ToList());
            Assert.Equal(hash, reordered.GenerateHash());

            // Each change alters one pushed field on a fresh copy, and each must change the hash.
            Action<Recipe>[] changes =
            {
                r => r.Name = "Rye bread", r => r.Rating = 5, r => r.OnFavorites = true, r => r.Scale = "2/1",
                r => r.PhotoHash = "abc", r => r.Created = r.Created.AddDays(1), r => r.Categories.Remove(r.Categories.First()),
            };
            foreach (var change in changes)
            {
                var changed = FullRecipe();
                change(changed);
                Assert.NotEqual(hash, changed.GenerateHash());
            }
        }

        [Fact]
        public void ScaleMultipliesQuantitiesAndServings()
        {
            // With factor 3/2: 2 cups becomes 3, and 1 1/2 (3/2) becomes 9/4, shown as 2 1/4. The
            // range 3-4 becomes 4 1/2-6. The blank line and "Sauce:" pass through unchanged.
            // Servings 4 to 6 become 6 to 9 with "(Scaled)" added.
            var recipe = new Recipe { Scale = "3/2", Ingredients = "2 cups flour\n1 1/2 tsp salt\n\nSauce:\n3-4 eggs", Servings = "4 to 6" };

            Assert.Equal("3 cups flour\n2 1/4 tsp salt\n\nSauce:\n4 1/2-6 eggs", recipe.ScaledIngredients);
            Assert.Equal("6 to 9 (Scaled)", recipe.ScaledServings);
            // With no scale, the servings text comes back as it is, with no marker.
            recipe.Scale = null;
            Assert.Equal("4 to 6", recipe.ScaledServings);

            // A decimal quantity is read with its dot in any culture; a malformed factor scales
            // nothing.
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // German culture uses a comma as the decimal separator. "1.5" must still read as
                // one and a half, and times 2 gives 3. The finally block restores the culture for
                // other tests.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal("3 cups milk", new Recipe { Scale = "2/1", Ingredients = "1.5 cups milk" }.ScaledIngredients);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            // Text in the factor, a missing denominator and a zero denominator all give a null
            // fraction.
            foreach (var scale in new[] { "2 x/3", "1/", "1/0", "2 1/0", "50a%" })
            {
                Assert.Null(new Recipe { Scale = scale }.ScaledFraction);
            }
        }

        [Fact]
        public void DescendantsAreEveryNestedCategoryButItself()
        {
            var root = new RecipeCategory { Name = "Root" };
            var soups = new RecipeCategory { Name = "Soups", Parent = root };
            var cold = new RecipeCategory { Name = "Cold", Parent = soups };
            var bread = new RecipeCategory { Name = "Bread", Parent = root };
            // The tree is linked both ways by hand, Parent upward and Subcategories downward.
            root.Subcategories.Add(soups);
            soups.Subcategories.Add(cold);
            root.Subcategories.Add(bread);

            var descendants = root.Descendants();

            // Order is not fixed, so names are sorted. Root itself is left out, and from Soups
            // only Cold is found.
            Assert.Equal(new[] { "Bread", "Cold", "Soups" }, descendants.Select(c => c.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Cold" }, soups.Descendants().Select(c => c.Name));
        }
    }
}
