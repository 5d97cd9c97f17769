using System;
using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;

namespace Paprika.Migrations
{
    [GeneratedCode("EntityFramework.Migrations", "6.1.1-30610")]
    public sealed class InitialModel : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(InitialModel));

        string IMigrationMetadata.Id
        {
            get { return "201409241416543_InitialModel"; }
        }

        string IMigrationMetadata.Source
        {
            get { return null; }
        }

        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }

        /// <summary>
        /// Create all the tables for the database.
        /// </summary>
        public override void Up()
        {
            this.CreateTable("dbo.Bookmarks",  (c) =>
                    new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Pattern = c.String(),
                        Url = c.String(),
                        Ordinal = c.Int(nullable: false),
                        Description = c.String(),
                        Name = c.String()
                    }).PrimaryKey(t => t.Id);
            
            this.CreateTable("dbo.GroceryListItems", (c) =>
                    new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(),
                        ItemCategory = c.String(),
                        PackageString = c.String(),
                        PurchaseAmount = c.String(),
                        UseCount = c.Boolean(nullable: false),
                        Quantity = c.Int(nullable: false),
                        FractionAmount = c.String(),
                        Notes = c.String()
                    })
                    .PrimaryKey(t => t.Id);
            
            this.CreateTable("dbo.Meals",  (c) =>
                    new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(),
                        DateCreated = c.DateTime(),
                        UseCount = c.Int(nullable: false),
                        Servings = c.Int(nullable: false),
                        TotalTimeRequired = c.String(),
                        TimeRequired = c.String(),
                        Recipe_Id = c.Int(),
                    })
                    .PrimaryKey(t => t.Id)
                    .ForeignKey("dbo.Recipes", t => t.Recipe_Id)
                    .Index(t => t.Recipe_Id);
            
            this.CreateTable("dbo.Recipes",  (c) =>
                    new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        DateCreated = c.DateTime(),
                        Name = c.String(),
                        Description = c.String(),
                        Directions = c.String(),
                        HashValue = c.String(),
                        PreparationTime = c.String(),
                        CookTime = c.String(),
                        TotalTime = c.String(),
                        Source = c.String(),
                        Course = c.String(),
                        UseCount = c.Int(nullable: false),
                        Favorite = c.Boolean(nullable: false),
                        ImagePath = c.String(),
                        ImageName = c.String(),
                        OriginalModifiedDate = c.String(),
                        Serving = c.String(),
                        Slop = c.String(),
                        Qualifier = c.String(),
                        MyNotes = c.String(),
                        ImageExtension = c.String(),
                        Complexity = c.String()
                    })
                    .PrimaryKey(t => t.Id);
            
            this.CreateTable("dbo.RecipeCategories", (c) =>
                    new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(),
                        Ordinal = c.Int(nullable: false),
                        Slop = c.String(),
                        Description = c.String(),
                        Parent_Id = c.Int()
                    })
                    .PrimaryKey(t => t.Id)
                    .ForeignKey("dbo.RecipeCategories", t => t.Parent_Id)
                    .Index(t => t.Parent_Id);
            
            this.CreateTable("dbo.MenuItems", (c) =>
                    new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(),
                        MealIndex = c.Int(nullable: false),
                        Slop = c.String(),
                        Day = c.String(),
                        Menu_Id = c.Int(),
                        Recipe_Id = c.Int()
                    })
                    .PrimaryKey(t => t.Id)
                    .ForeignKey("dbo.Menus", t => t.Menu_Id)
                    .ForeignKey("dbo.Recipes", t => t.Recipe_Id)
                    .Index(t => t.Menu_Id)
                    .Index(t => t.Recipe_Id);
            
            this.CreateTable("dbo.Menus",  (c) =>
                    new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(),
                        Notes = c.String(),
                        Width = c.Int(nullable: false),
                        Slop = c.String(),
                        Description = c.String()
                    })
                    .PrimaryKey(t => t.Id);
            
            this.CreateTable("dbo.PantryItems", (c) =>
                    new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(),
                        Place = c.String(),
                        Code = c.String(),
                        Primary = c.String()
                    })
                    .PrimaryKey(t => t.Id);
            
            this.CreateTable("dbo.SyncStatus", (c) =>
                    new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        SyncFile = c.String(),
                        LastSync = c.Int(nullable: false)
                    }).PrimaryKey(t => t.Id);
            
            this.CreateTable("dbo.Recipe_RecipeCategory", (c) => new { Recipe_Id = c.Int(nullable: false), RecipeCategory_Id = c.Int(nullable: false) })
                .PrimaryKey(t => new { t.Recipe_Id, t.RecipeCategory_Id })
                .ForeignKey("dbo.Recipes", t => t.Recipe_Id)
                .ForeignKey("dbo.RecipeCategories", t => t.RecipeCategory_Id)
                .Index(t => t.Recipe_Id)
                .Index(t => t.RecipeCategory_Id);
        }
        
        /// <summary>
        /// Remove all the tables from the database.
        /// </summary>
        public override void Down()
        {
            this.DropForeignKey("dbo.MenuItems", "Recipe_Id", "dbo.Recipes");
            this.DropForeignKey("dbo.MenuItems", "Menu_Id", "dbo.Menus");
            this.DropForeignKey("dbo.Meals", "Recipe_Id", "dbo.Recipes");
            this.DropForeignKey("dbo.Recipe_RecipeCategory", "RecipeCategory_Id", "dbo.RecipeCategories");
            this.DropForeignKey("dbo.Recipe_RecipeCategory", "Recipe_Id", "dbo.Recipes");
            this.DropForeignKey("dbo.RecipeCategories", "Parent_Id", "dbo.RecipeCategories");
            this.DropIndex("dbo.Recipe_RecipeCategory", new[] { "RecipeCategory_Id" });
            this.DropIndex("dbo.Recipe_RecipeCategory", new[] { "Recipe_Id" });
            this.DropIndex("dbo.MenuItems", new[] { "Recipe_Id" });
            this.DropIndex("dbo.MenuItems", new[] { "Menu_Id" });
            this.DropIndex("dbo.RecipeCategories", new[] { "Parent_Id" });
            this.DropIndex("dbo.Meals", new[] { "Recipe_Id" });
            this.DropTable("dbo.Recipe_RecipeCategory");
            this.DropTable("dbo.SyncStatus");
            this.DropTable("dbo.PantryItems");
            this.DropTable("dbo.Menus");
            this.DropTable("dbo.MenuItems");
            this.DropTable("dbo.RecipeCategories");
            this.DropTable("dbo.Recipes");
            this.DropTable("dbo.Meals");
            this.DropTable("dbo.GroceryListItems");
            this.DropTable("dbo.Bookmarks");
        }
    }
}
