using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Paprika.Properties;

namespace Paprika.Data {
    /// <summary>
    /// A recipe category. Categories nest through Parent; a category without a parent is at the
    /// root of the tree.
    /// </summary>
    public class RecipeCategory : ISyncItemBase {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string Status { get; set; }
        public string Name { get; set; }
        public int OrderFlag { get; set; }

        public virtual RecipeCategory Parent { get; set; }
        [InverseProperty("Parent")]
        public virtual ICollection<RecipeCategory> Subcategories { get; set; }
        public virtual ICollection<Recipe> Recipes { get; set; }

        public RecipeCategory() {
            Subcategories = new HashSet<RecipeCategory>();
            Recipes = new HashSet<Recipe>();
        }

        public void Initialize() {
            Uid = Guid.NewGuid().ToString();
            Status = ItemSyncStatus.MODIFIED;
        }

        /// <summary>
        /// Every category below this one, at any depth, without this one. The list is new, so
        /// callers may add to it.
        /// </summary>
        public List<RecipeCategory> Descendants() {
            var descendants = new List<RecipeCategory>();
            foreach (var subcategory in Subcategories) {
                descendants.Add(subcategory);
                descendants.AddRange(subcategory.Descendants());
            }
            return descendants;
        }

        /// <summary>
        /// The names of the categories that are not deleted, sorted and joined by ", "; "" for
        /// none.
        /// </summary>
        public static string CategoriesToString(IEnumerable<RecipeCategory> categories) {
            return String.Join(", ", categories.Where(c => c.Status != ItemSyncStatus.DELETED).Select(c => c.Name).OrderBy(n => n));
        }

        /// <summary>
        /// The keys PaprikaSyncService reads when it pulls categories.
        /// </summary>
        public OrderedDictionary ToDictionary() {
            return new OrderedDictionary {
                { "uid", Uid },
                { "name", Name },
                { "order_flag", OrderFlag },
                { "parent_uid", Parent != null ? Parent.Uid : null },
                { "deleted", Status == ItemSyncStatus.DELETED }
            };
        }

        /// <summary>
        /// A user's delete: logged in, the category is marked for the next sync to push;
        /// otherwise it is removed at once.
        /// </summary>
        public void DeleteObject() {
            if (IsLoggedIn()) {
                Status = ItemSyncStatus.DELETED;
            } else {
                DeleteObjectFromSync();
            }
        }

        /// <summary>
        /// Removes the category from MainContext, after taking it off its recipes and moving its
        /// subcategories to the root; the caller saves.
        /// </summary>
        public void DeleteObjectFromSync() {
            Recipes.Clear();
            foreach (var subcategory in Subcategories.ToList()) {
                subcategory.Parent = null;
            }
            PaprikaContext.MainContext.RecipeCategories.Remove(this);
        }

        public bool IsLoggedIn() {
            return !String.IsNullOrEmpty(Settings.Default.AccountEmail);
        }
    }
}
