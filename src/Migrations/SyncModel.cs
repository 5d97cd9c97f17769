/*
 * Upgrades the existing tables in place to the columns the current entity classes map, one table
 * after another, all inside Up. Renamed columns keep their data, added string columns such as Uid
 * and Status start out null, and dropped columns lose theirs. For Recipes the order matters:
 * Created is added and filled from DateCreated before DateCreated is dropped. The
 * IMigrationMetadata members give Entity Framework this step's id and its model snapshot, read
 * from the resources by the key "Target".
 */
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;

namespace Paprika.Migrations
{
    /// <summary>
    /// Brings the 2014 tables to the entity model of the sync era. Columns whose meaning stayed are
    /// renamed with their data; recipes' creation dates move to the non-null Created column.
    /// </summary>
    public sealed class SyncModel : DbMigration, IMigrationMetadata
    {
        /// <summary>
        /// The manager is built from the SyncModel type, so it reads the resources that belong to
        /// this class, where the Target snapshot is kept.
        /// </summary>
        private readonly ResourceManager Resources = new ResourceManager(typeof(SyncModel));

        string IMigrationMetadata.Id
        {
            // Entity Framework records applied migrations in its history table by this id and
            // orders migrations by it, so changing it makes a database that already ran this step
            // see it as new.
            get { return "202612132119270_SyncModel"; }
        }

        string IMigrationMetadata.Source
        {
            get { return null; }
        }

        string IMigrationMetadata.Target
        {
            // The serialized model as it stands after this step, which Entity Framework compares
            // with the current model to tell whether the model has changes that no migration
            // covers.
            get { return Resources.GetString("Target"); }
        }

        public override void Up()
        {
            // RenameColumn keeps each row's value, so old prep times, servings, notes, difficulty
            // and favorite flags carry over under the names Recipe maps.
            this.RenameColumn("dbo.Recipes", "PreparationTime", "PrepTime");
            this.RenameColumn("dbo.Recipes", "Serving", "Servings");
            this.RenameColumn("dbo.Recipes", "MyNotes", "Notes");
            this.RenameColumn("dbo.Recipes", "Complexity", "Difficulty");
            this.RenameColumn("dbo.Recipes", "Favorite", "OnFavorites");
            this.AddColumn("dbo.Recipes", "Uid", (c) => c.String());
            this.AddColumn("dbo.Recipes", "Status", (c) => c.String());
            this.AddColumn("dbo.Recipes", "Ingredients", (c) => c.String());
            this.AddColumn("dbo.Recipes", "NutritionalInfo", (c) => c.String());
            this.AddColumn("dbo.Recipes", "SourceUrl", (c) => c.String());
            this.AddColumn("dbo.Recipes", "Scale", (c) => c.String());
            this.AddColumn("dbo.Recipes", "Rating", (c) => c.Int(nullable: false));
            this.AddColumn("dbo.Recipes", "Created", (c) => c.DateTime(nullable: false));
            this.AddColumn("dbo.Recipes", "ImageUrl", (c) => c.String());
            this.AddColumn("dbo.Recipes", "Photo", (c) => c.String());
            this.AddColumn("dbo.Recipes", "PhotoHash", (c) => c.String());
            // Has to come after Created is added and before DateCreated is dropped below; rows
            // whose DateCreated is null keep whatever Created received when the column was added.
            this.Sql("UPDATE Recipes SET Created = DateCreated WHERE DateCreated IS NOT NULL");
            // From here on the listed columns and their data are gone, which is why the date copy
            // comes first.
            foreach (var column in new[] { "DateCreated", "Description", "TotalTime", "Course", "UseCount", "ImagePath", "ImageName", "OriginalModifiedDate", "Slop", "Qualifier", "ImageExtension" })
                this.DropColumn("dbo.Recipes", column);

            // Renaming Ordinal keeps each category's position as its OrderFlag.
            this.RenameColumn("dbo.RecipeCategories", "Ordinal", "OrderFlag");
            this.AddColumn("dbo.RecipeCategories", "Uid", (c) => c.String());
            this.AddColumn("dbo.RecipeCategories", "Status", (c) => c.String());
            this.DropColumn("dbo.RecipeCategories", "Slop");
            this.DropColumn("dbo.RecipeCategories", "Description");

            // Old item categories become aisles; items without one still show under
            // "Miscellaneous" through GetAisle.
            this.RenameColumn("dbo.GroceryListItems", "ItemCategory", "Aisle");
            this.AddColumn("dbo.GroceryListItems", "Uid", (c) => c.String());
            this.AddColumn("dbo.GroceryListItems", "Status", (c) => c.String());
            this.AddColumn("dbo.GroceryListItems", "Ingredient", (c) => c.String());
            this.AddColumn("dbo.GroceryListItems", "RecipeName", (c) => c.String());
            this.AddColumn("dbo.GroceryListItems", "Purchased", (c) => c.Boolean(nullable: false));
            this.AddColumn("dbo.GroceryListItems", "OrderFlag", (c) => c.Int(nullable: false));
            foreach (var column in new[] { "PackageString", "PurchaseAmount", "UseCount", "Quantity", "FractionAmount", "Notes" })
                this.DropColumn("dbo.GroceryListItems", column);

            // Old Place values become the pantry Aisle.
            this.RenameColumn("dbo.PantryItems", "Place", "Aisle");
            this.AddColumn("dbo.PantryItems", "Uid", (c) => c.String());
            this.AddColumn("dbo.PantryItems", "Status", (c) => c.String());
            this.AddColumn("dbo.PantryItems", "Ingredient", (c) => c.String());
            // Ingredient is added above without copying from Name, so the pantry names are not
            // carried into the new column when Name is dropped.
            this.DropColumn("dbo.PantryItems", "Name");
            this.DropColumn("dbo.PantryItems", "Code");
            this.DropColumn("dbo.PantryItems", "Primary");

            this.RenameColumn("dbo.Bookmarks", "Ordinal", "OrderFlag");
            this.RenameColumn("dbo.Bookmarks", "Name", "Title");
            this.AddColumn("dbo.Bookmarks", "Uid", (c) => c.String());
            this.AddColumn("dbo.Bookmarks", "Status", (c) => c.String());
            this.DropColumn("dbo.Bookmarks", "Pattern");
            this.DropColumn("dbo.Bookmarks", "Description");

            // Both renames keep the stored values, so each row's old SyncFile and LastSync are
            // read as the Name and Revision that SyncStatus maps.
            this.RenameColumn("dbo.SyncStatus", "SyncFile", "Name");
            this.RenameColumn("dbo.SyncStatus", "LastSync", "Revision");

            // The meal's old DateCreated value becomes Date, the day Meal is planned for.
            this.RenameColumn("dbo.Meals", "DateCreated", "Date");
            this.AddColumn("dbo.Meals", "Uid", (c) => c.String());
            this.AddColumn("dbo.Meals", "Status", (c) => c.String());
            this.AddColumn("dbo.Meals", "Type", (c) => c.Int(nullable: false));
            this.AddColumn("dbo.Meals", "OrderFlag", (c) => c.Int(nullable: false));
            foreach (var column in new[] { "UseCount", "Servings", "TotalTimeRequired", "TimeRequired" })
                this.DropColumn("dbo.Meals", column);

            this.AddColumn("dbo.Menus", "Uid", (c) => c.String());
            this.AddColumn("dbo.Menus", "Status", (c) => c.String());
            this.AddColumn("dbo.Menus", "OrderFlag", (c) => c.Int(nullable: false));
            this.DropColumn("dbo.Menus", "Width");
            this.DropColumn("dbo.Menus", "Slop");
            this.DropColumn("dbo.Menus", "Description");

            // Renaming MealIndex keeps each menu item's position as its OrderFlag.
            this.RenameColumn("dbo.MenuItems", "MealIndex", "OrderFlag");
            this.AddColumn("dbo.MenuItems", "Uid", (c) => c.String());
            this.AddColumn("dbo.MenuItems", "Status", (c) => c.String());
            this.DropColumn("dbo.MenuItems", "Slop");
            this.DropColumn("dbo.MenuItems", "Day");
        }
    }
}
