using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Fractions;
using Newtonsoft.Json;
using Paprika.Ingredients;
using Paprika.Properties;
using Paprika.Utils;

namespace Paprika.Data {
    /// <summary>
    /// A recipe. Photo holds the bare file name of its photo in the database directory, and
    /// Scale the factor the user chose, as "n/d".
    /// </summary>
    public class Recipe : ISyncItemBase {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string Status { get; set; }
        public string Name { get; set; }
        public string Ingredients { get; set; }
        public string Directions { get; set; }
        public string Notes { get; set; }
        public string NutritionalInfo { get; set; }
        public string Source { get; set; }
        public string SourceUrl { get; set; }
        public string Servings { get; set; }
        public string Scale { get; set; }
        public string CookTime { get; set; }
        public string PrepTime { get; set; }
        public string Difficulty { get; set; }
        public int Rating { get; set; }
        public bool OnFavorites { get; set; }
        public DateTime Created { get; set; }
        public string ImageUrl { get; set; }
        public string Photo { get; set; }
        public string PhotoHash { get; set; }
        public string HashValue { get; set; }

        public virtual ICollection<RecipeCategory> Categories { get; set; }

        public Recipe() {
            Categories = new HashSet<RecipeCategory>();
        }

        /// <summary>
        /// The full path of the photo, or null when there is none or its file is gone. The sync
        /// stores the server's value as it is but saves the file under its bare name.
        /// </summary>
        public string PhotoPath {
            get {
                if (Photo == null)
                    return null;
                var path = Path.Combine(SystemUtil.DatabaseDirectory(), Path.GetFileName(Photo));
                return File.Exists(path) ? path : null;
            }
        }

        /// <summary>
        /// Null means the recipe is not scaled.
        /// </summary>
        public Fraction? ScaledFraction {
            get {
                return RecipeScaler.FractionFromString(Scale);
            }
        }

        public string ScaledIngredients {
            get {
                return RecipeScaler.ScaleIngredients(Ingredients, ScaledFraction);
            }
        }

        public string ScaledServings {
            get {
                return RecipeScaler.ScaleServings(Servings, ScaledFraction);
            }
        }

        public void Initialize() {
            Uid = Guid.NewGuid().ToString();
            Status = ItemSyncStatus.MODIFIED;
            Created = DateTime.Now;
            Rating = 0;
            OnFavorites = false;
        }

        /// <summary>
        /// Copies the content into a new recipe. Identity, sync state, categories and photo are
        /// left to the caller.
        /// </summary>
        public void CopyTo(Recipe recipe) {
            recipe.Name = Name;
            recipe.Ingredients = Ingredients;
            recipe.Directions = Directions;
            recipe.Notes = Notes;
            recipe.NutritionalInfo = NutritionalInfo;
            recipe.Source = Source;
            recipe.SourceUrl = SourceUrl;
            recipe.Servings = Servings;
            recipe.Scale = Scale;
            recipe.CookTime = CookTime;
            recipe.PrepTime = PrepTime;
            recipe.Difficulty = Difficulty;
            recipe.Rating = Rating;
            recipe.OnFavorites = OnFavorites;
            recipe.ImageUrl = ImageUrl;
        }

        /// <summary>
        /// Takes the file name BitmapUtil.SavePhoto returned, or null to remove the photo. The
        /// previous photo file is deleted.
        /// </summary>
        public void SetPhoto(string photoFilename) {
            var oldPath = PhotoPath;
            Photo = photoFilename;
            PhotoHash = PhotoPath != null ? FileUtil.SHA256(PhotoPath) : null;
            if (oldPath != null && oldPath != PhotoPath) {
                File.Delete(oldPath);
            }
        }

        public void SetCategories(List<RecipeCategory> categories) {
            Categories.Clear();
            foreach (var category in categories) {
                Categories.Add(category);
            }
        }

        /// <summary>
        /// Called once every field is set, before saving.
        /// </summary>
        public void MarkModifiedAndCalculateHash() {
            Status = ItemSyncStatus.MODIFIED;
            HashValue = GenerateHash();
        }

        /// <summary>
        /// The hash of everything the sync pushes, categories and photo hash included, so it
        /// changes whenever one of those changes.
        /// </summary>
        public string GenerateHash() {
            return StringUtil.SHA256(JsonConvert.SerializeObject(ToDictionary()));
        }

        public string GenerateBase64EncodedImage() {
            return Convert.ToBase64String(File.ReadAllBytes(PhotoPath));
        }

        /// <summary>
        /// The keys PaprikaSyncService reads when it pulls a recipe. Categories go as their uids,
        /// sorted so that the hash does not depend on load order.
        /// </summary>
        public OrderedDictionary ToDictionary() {
            return new OrderedDictionary {
                { "uid", Uid },
                { "name", Name },
                { "difficulty", Difficulty },
                { "rating", Rating },
                { "ingredients", Ingredients },
                { "directions", Directions },
                { "notes", Notes },
                { "nutritional_info", NutritionalInfo },
                { "source", Source },
                { "source_url", SourceUrl },
                { "servings", Servings },
                { "scale", Scale },
                { "cook_time", CookTime },
                { "prep_time", PrepTime },
                { "image_url", ImageUrl },
                { "on_favorites", OnFavorites },
                { "created", DateUtil.ToString(Created) },
                { "photo", Photo },
                { "photo_hash", PhotoHash },
                { "categories", Categories.Select(c => c.Uid).OrderBy(u => u, StringComparer.Ordinal).ToList() },
                { "deleted", Status == ItemSyncStatus.DELETED }
            };
        }

        /// <summary>
        /// The keys PaprikaRecipeImporter reads, so that an exported recipe imports again.
        /// Categories go by name and the photo as base64.
        /// </summary>
        public OrderedDictionary ToExportDictionary() {
            return new OrderedDictionary {
                { "name", Name },
                { "cook_time", CookTime },
                { "prep_time", PrepTime },
                { "difficulty", Difficulty },
                { "servings", Servings },
                { "ingredients", Ingredients },
                { "directions", Directions },
                { "notes", Notes },
                { "nutritional_info", NutritionalInfo },
                { "source", Source },
                { "source_url", SourceUrl },
                { "image_url", ImageUrl },
                { "rating", Rating },
                { "photo_data", PhotoPath != null ? GenerateBase64EncodedImage() : null },
                { "categories", Categories.Where(c => c.Status != ItemSyncStatus.DELETED).Select(c => c.Name).ToList() }
            };
        }

        /// <summary>
        /// Splits on LF or CRLF. With keepAllLines every line comes back as it is (the scaler
        /// joins them again); otherwise only the ingredient lines, trimmed, without blank lines
        /// and "...:" headings.
        /// </summary>
        public static IEnumerable<string> SplitIngredients(string ingredients, bool keepAllLines) {
            if (ingredients == null)
                return new List<string>();
            var lines = Regex.Split(ingredients, "\r?\n");
            if (keepAllLines)
                return lines;
            return lines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.EndsWith(":")).ToList();
        }

        /// <summary>
        /// A user's delete: logged in, the recipe is marked for the next sync to push; otherwise
        /// it is removed at once.
        /// </summary>
        public void DeleteObject() {
            if (IsLoggedIn()) {
                Status = ItemSyncStatus.DELETED;
            } else {
                DeleteObjectFromSync();
            }
        }

        /// <summary>
        /// Removes the recipe from MainContext; the caller saves.
        /// </summary>
        public void DeleteObjectFromSync() {
            Categories.Clear();
            PaprikaContext.MainContext.Recipes.Remove(this);
        }

        public bool IsLoggedIn() {
            return !String.IsNullOrEmpty(Settings.Default.AccountEmail);
        }
    }
}
