/*
 * Defines the main Entity Framework context over recipes, categories, grocery and pantry items,
 * bookmarks, sync statuses, meals and menus, together with helpers that inspect change-tracking
 * state. Two small classes hold string constants for sync states and synced entity names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.ComponentModel.DataAnnotations.Schema;
using System.Security.Cryptography;
using Paprika.Utils;
using System.Drawing.Imaging;
using Paprika.Misc;
using Newtonsoft.Json;
using Devart.Data.SQLite.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.Entity.Infrastructure;

namespace Paprika.Data {
    public class PaprikaContext : DbContext {
        private static PaprikaContext _context;

        /// <summary>
        /// Creates one context on first access and hands the same instance to every later caller.
        /// </summary>
        public static PaprikaContext MainContext {
            get {
                if (_context == null)
                    _context = new PaprikaContext();
                return _context;
            }
        }

        public DbSet<Recipe> Recipes { get; set; }
        public DbSet<RecipeCategory> RecipeCategories { get; set; }
        public DbSet<GroceryListItem> GroceryListItems { get; set; }
        public DbSet<PantryItem> PantryItems { get; set; }
        public DbSet<Bookmark> Bookmarks { get; set; }
        public DbSet<SyncStatus> SyncStatuses { get; set; }
        public DbSet<Meal> Meals { get; set; }
        public DbSet<Menu> Menus { get; set; }
        public DbSet<MenuItem> MenuItems { get; set; }

        public PaprikaContext()
            : base() {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder) {
            // With both cascade-delete conventions removed, deleting a recipe or category does not
            // cascade to related rows through the generated model.
            modelBuilder.Conventions.Remove<ManyToManyCascadeDeleteConvention>();
            modelBuilder.Conventions.Remove<OneToManyCascadeDeleteConvention>();
            // Recipes and categories are linked many-to-many through the Recipe_RecipeCategory
            // join table, with the key columns named explicitly.
            modelBuilder.Entity<Recipe>()
                .HasMany(r => r.Categories)
                .WithMany(c => c.Recipes)
                .Map(x => {
                    x.MapLeftKey("Recipe_Id");
                    x.MapRightKey("RecipeCategory_Id");
                    x.ToTable("Recipe_RecipeCategory");
                });
        }

        /// <summary>
        /// The day's bounds come from DateUtil and are compared inclusively. Casting to int? makes
        /// Max yield null for an empty day instead of throwing.
        /// </summary>
        public int NextMealOrderFlagForDay(DateTime date) {
            var startOfDay = DateUtil.StartOfDay(date);
            var endOfDay = DateUtil.EndOfDay(date);

            // Returns one past the highest OrderFlag among that day's meals. Flags 0, 1 and 3 give
            // 4; an empty day gives 1.
            return (Meals.Where(m => m.Date >= startOfDay && m.Date <= endOfDay).Select(m => (int?)m.OrderFlag).Max() ?? 0) + 1;
        }

        /// <summary>
        /// Prepares an entity for saving. A pending delete becomes an update, and a detached entity
        /// is marked Added so it is inserted. Any other state, and null, are left unchanged.
        /// </summary>
        public void CheckRefreshEntityForUpdate(object item) {
            if (item == null)
                return;
            var state = Entry(item).State;
            if (state == EntityState.Deleted) {
                Entry(item).State = EntityState.Modified;
            } else if (state == EntityState.Detached) {
                Entry(item).State = EntityState.Added;
            }
        }

        /// <summary>
        /// Only the Modified state counts, so a newly Added entity returns false.
        /// </summary>
        public bool EntityHasBeenModified(object item) {
            if (item == null)
                return false;
            return Entry(item).State == EntityState.Modified;
        }

        /// <summary>
        /// Scans every Modified entry in the object state manager. An entity matches when its
        /// runtime type equals the given type or derives from it.
        /// </summary>
        public bool AnyEntityHasBeenModified(Type entitySetType) {
            var modified = ((IObjectContextAdapter)this).ObjectContext.ObjectStateManager.GetObjectStateEntries(EntityState.Modified);
            foreach (var m in modified) {
                var entityType = m.Entity.GetType();
                if (entityType == entitySetType || entityType.IsSubclassOf(entitySetType))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// String values describing an item's sync state.
    /// </summary>
    public class ItemSyncStatus {
        public const string MODIFIED = "modified";
        public const string UNMODIFIED = "unmodified";
        public const string DELETED = "deleted";
    }

    /// <summary>
    /// String names for the entity sets that are synced.
    /// </summary>
    public class SyncStatusEntity {
        public const string RECIPES = "recipes";
        public const string CATEGORIES = "categories";
        public const string GROCERIES = "groceries";
        public const string MEALS = "meals";
        public const string PANTRY = "pantry";
        public const string MENUS = "menus";
        public const string MENUITEMS = "menuitems";
        public const string BOOKMARKS = "bookmarks";
    }
}
