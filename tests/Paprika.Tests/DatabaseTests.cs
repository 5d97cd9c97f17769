/*
 * Sets up one migrated SQLite database, the same way the program does, in a new temporary data
 * directory, and runs its tests against it. The lazy Main builds it on first use and hands every
 * test the process-wide main context. The tests check that migrations build the schema, that
 * linked entities come back whole in a fresh context, how the recipe limit counts, and the meal
 * order flag of an empty day. The tests share the context, so each one counts only its own rows,
 * and the limit test deletes the recipes it adds.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Paprika.Billing;
using Paprika.Data;
using Paprika.Migrations;
using Xunit;

namespace Paprika.Tests
{
    /// <summary>
    /// A test of the database, reported skipped where it cannot run: no served package has
    /// SQLite's native library for Arm, and under Mono, which has no WPF, Entity Framework cannot
    /// read the types of the program's assembly (its views derive from WPF's types).
    /// </summary>
    public class DatabaseFactAttribute : FactAttribute
    {
        /// <summary>
        /// Setting Skip makes xUnit report the test as skipped with that reason. Arm is checked
        /// first, so Arm under Mono gives the Arm reason.
        /// </summary>
        public DatabaseFactAttribute()
        {
            var architecture = RuntimeInformation.ProcessArchitecture;
            if (architecture == Architecture.Arm || architecture == Architecture.Arm64)
                Skip = "No SQLite native library loads on Arm.";
            else if (Type.GetType("Mono.Runtime") != null)
                Skip = "Mono has no WPF, so Entity Framework cannot read the program's types.";
        }
    }

    /// <summary>
    /// The database as App.InitializeDatabase sets it up, on a new file in a temporary data
    /// directory. PaprikaContext.MainContext is one context for the whole process, so every test
    /// of it shares this one database (the "Database" collection) and counts only its own rows.
    /// </summary>
    [Collection("Database")]
    public class DatabaseTests
    {
        /// <summary>
        /// Lazy runs this only once, on the first Value. The data directory is set before the
        /// context is first initialized. PaprikaContext migrates to the latest Configuration, and
        /// IngredientContext gets no initializer at all.
        /// </summary>
        internal static readonly Lazy<PaprikaContext> Main = new Lazy<PaprikaContext>(() =>
        {
            var databaseDir = Path.Combine(Path.GetTempPath(), "paprika-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(databaseDir);
            AppDomain.CurrentDomain.SetData("DataDirectory", databaseDir);
            Database.SetInitializer(new MigrateDatabaseToLatestVersion<PaprikaContext, Configuration>());
            Database.SetInitializer<IngredientContext>(null);
            // false runs the initializer only if it has not already run for this context type in
            // this process.
            PaprikaContext.MainContext.Database.Initialize(false);
            return PaprikaContext.MainContext;
        });

        [DatabaseFact]
        public void MigrationsCreateEveryTableAndLeaveNoPendingModelChange()
        {
            // sqlite_master lists every table SQLite holds, including the migration history table.
            var tables = Main.Value.Database.SqlQuery<string>("SELECT name FROM sqlite_master WHERE type = 'table'").ToList();

            foreach (var table in new[] { "Recipes", "RecipeCategories", "Recipe_RecipeCategory", "GroceryListItems", "PantryItems", "Bookmarks", "SyncStatus", "Meals", "Menus", "MenuItems", "__MigrationHistory" })
                Assert.Contains(table, tables);
            // true makes the check throw if the database holds no model metadata, instead of
            // returning a result.
            Assert.True(Main.Value.Database.CompatibleWithModel(true));
            Assert.Empty(new DbMigrator(new Configuration()).GetPendingMigrations());
        }

        [DatabaseFact]
        public void EntitiesSaveAndLoadWithTheirLinks()
        {
            var context = Main.Value;
            var parent = New(context.RecipeCategories, c => { c.Initialize(); c.Name = "Desserts"; });
            var category = New(context.RecipeCategories, c => { c.Initialize(); c.Name = "Cakes"; c.Parent = parent; });
            var recipe = New(context.Recipes, r => { r.Initialize(); r.Name = "Sponge"; r.Categories.Add(category); });
            var meal = New(context.Meals, m => { m.Initialize(); m.Name = "Tea"; m.Date = DateTime.Today; m.Type = MealType.DINNER; m.Recipe = recipe; });
            var menu = New(context.Menus, m => { m.Initialize(); m.Name = "Party"; });
            var item = New(context.MenuItems, i => { i.Initialize(); i.Name = "Sponge"; i.Menu = menu; i.Recipe = recipe; });
            var grocery = New(context.GroceryListItems, g => { g.Initialize(); g.Name = "2 eggs"; g.RecipeName = "Sponge"; });
            context.SaveChanges();

            // A second context loads from the database, not from the main context's cache of the
            // entities just saved.
            using (var fresh = new PaprikaContext())
            {
                var loaded = fresh.Recipes.Include("Categories").Single(r => r.Uid == recipe.Uid);
                Assert.Equal("Cakes", loaded.Categories.Single().Name);
                Assert.Equal(parent.Uid, loaded.Categories.Single().Parent.Uid);
                // The parent is loaded separately, so this checks that the inverse Subcategories
                // link is filled from the child's Parent.
                Assert.Equal(category.Uid, fresh.RecipeCategories.Single(c => c.Uid == parent.Uid).Subcategories.Single().Uid);
                var loadedMeal = fresh.Meals.Single(m => m.Uid == meal.Uid);
                Assert.Equal(new object[] { MealType.DINNER, DateTime.Today, recipe.Uid }, new object[] { loadedMeal.Type, loadedMeal.Date, loadedMeal.Recipe.Uid });
                var loadedItem = fresh.MenuItems.Single(i => i.Uid == item.Uid);
                Assert.Equal(new[] { menu.Uid, recipe.Uid }, new[] { loadedItem.Menu.Uid, loadedItem.Recipe.Uid });
                Assert.Equal("Sponge", fresh.GroceryListItems.Single(g => g.Uid == grocery.Uid).RecipeName);
            }
        }

        [DatabaseFact]
        public void RecipeLimitAllowsFortyNineRecipesNotDeletedButNotFifty()
        {
            var context = Main.Value;
            // Tops up to 49 recipes that are not deleted. For example, with 10 already present it
            // adds 39, and with 49 it adds none.
            var added = Enumerable.Range(0, 49 - context.Recipes.Count(r => r.Status != "deleted"))
                .Select(n => New(context.Recipes, r => { r.Initialize(); r.Name = "Recipe " + n; })).ToList();
            // A deleted recipe that must not count toward the limit.
            added.Add(New(context.Recipes, r => { r.Initialize(); r.Name = "Deleted"; r.Status = "deleted"; }));
            context.SaveChanges();
            Assert.True(PurchaseManager.Shared.CheckRecipeLimit());

            // This raises the count of recipes not deleted to 50, which the limit refuses.
            added.Add(New(context.Recipes, r => { r.Initialize(); r.Name = "Fiftieth"; }));
            context.SaveChanges();
            Assert.False(PurchaseManager.Shared.CheckRecipeLimit());

            // Deletes every recipe this test added, so the counts other tests see are as before.
            context.Recipes.RemoveRange(added);
            context.SaveChanges();
        }

        [DatabaseFact]
        public void FirstMealOfAnEmptyDayGetsAnOrderFlag()
        {
            // No test here writes a meal on this date, so the day is empty.
            Assert.Equal(1, Main.Value.NextMealOrderFlagForDay(new DateTime(2001, 2, 3)));
        }

        /// <summary>
        /// Creates, fills and adds an entity as the program's views do.
        /// </summary>
        private static T New<T>(DbSet<T> set, Action<T> fill) where T : class
        {
            // Create, rather than new, gives the entity type the set would make itself, which may
            // be a proxy.
            var entity = set.Create();
            fill(entity);
            return set.Add(entity);
        }
    }
}
