/*
 * Checks, one entity type at a time, that ToDictionary's output survives a JSON round trip with
 * the key names and value shapes the pulling side reads. Pushed serializes with Json.NET and
 * parses the result back, so every assertion sees JSON types: numbers, booleans, and dates as
 * strings read back with DateUtil.FromString. Links between entities travel as uids in parent_uid,
 * recipe_uid and menu_uid. A recipe's categories travel as a list of uids.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Paprika.Data;
using Paprika.Utils;
using Xunit;

namespace Paprika.Tests
{
    /// <summary>
    /// What one client pushes (ToDictionary, as the API client serializes it), another pulls with
    /// the reads of PaprikaSyncService.
    /// </summary>
    public class SyncDictionaryTests
    {
        static JObject Pushed(ISyncItemBase item)
        {
            // The round trip means the test sees what serialization produces, not the typed
            // objects inside the dictionary.
            return JObject.Parse(JsonConvert.SerializeObject(item.ToDictionary()));
        }

        [Fact]
        public void EachEntityPushesTheKeysItsPullReads()
        {
            var recipe = new Recipe { Uid = "R1", Name = "Soup", Rating = 3, OnFavorites = true, Created = new DateTime(2021, 3, 4, 5, 6, 7), Scale = "1/2", Photo = "p.jpg", PhotoHash = "ph" };
            recipe.Categories.Add(new RecipeCategory { Uid = "C2" });
            // The categories are added as C2 then C1, but the push must list them as C1, C2.
            recipe.Categories.Add(new RecipeCategory { Uid = "C1" });
            var menu = new Menu { Uid = "M1", Name = "Party", Notes = "Saturday", OrderFlag = 2 };

            var r = Pushed(recipe);
            Assert.Equal(new object[] { "R1", "Soup", 3, true, "1/2", "p.jpg", "ph" }, new object[] { (string)r["uid"], (string)r["name"], (int)r["rating"], (bool)r["on_favorites"], (string)r["scale"], (string)r["photo"], (string)r["photo_hash"] });
            // The creation time travels as a string and must read back to the same DateTime.
            Assert.Equal(recipe.Created, DateUtil.FromString((string)r["created"]));
            Assert.Equal(new List<string> { "C1", "C2" }, r["categories"].ToObject<List<string>>());

            var b = Pushed(new Bookmark { Uid = "B1", Title = "Pies", Url = "http://pies.example/", OrderFlag = 1 });
            Assert.Equal(new object[] { "B1", "Pies", "http://pies.example/", 1 }, new object[] { (string)b["uid"], (string)b["title"], (string)b["url"], (int)b["order_flag"] });

            var g = Pushed(new GroceryListItem { Uid = "G1", Name = "2 eggs", OrderFlag = 3, Aisle = "Dairy", RecipeName = "Soup", Purchased = true, Ingredient = "egg" });
            Assert.Equal(new object[] { "G1", "2 eggs", 3, "Dairy", "Soup", true, "egg" }, new object[] { (string)g["uid"], (string)g["name"], (int)g["order_flag"], (string)g["aisle"], (string)g["recipe"], (bool)g["purchased"], (string)g["ingredient"] });

            // Only the parent's uid is needed; it is pushed as parent_uid.
            var c = Pushed(new RecipeCategory { Uid = "C3", Name = "Cold", OrderFlag = 4, Parent = new RecipeCategory { Uid = "C1" } });
            Assert.Equal(new object[] { "C3", "Cold", 4, "C1" }, new object[] { (string)c["uid"], (string)c["name"], (int)c["order_flag"], (string)c["parent_uid"] });

            var m = Pushed(new Meal { Uid = "E1", Name = "Soup", OrderFlag = 5, Type = MealType.DINNER, Date = new DateTime(2021, 3, 4), Recipe = recipe });
            // The meal type travels as an integer and is cast back to MealType. The date travels
            // as a string, and the recipe as its uid.
            Assert.Equal(new object[] { "E1", "Soup", 5, MealType.DINNER, new DateTime(2021, 3, 4), "R1" }, new object[] { (string)m["uid"], (string)m["name"], (int)m["order_flag"], (MealType)(int)m["type"], DateUtil.FromString((string)m["date"]), (string)m["recipe_uid"] });

            var p = Pushed(new PantryItem { Uid = "P1", Aisle = "Spices", Ingredient = "salt" });
            Assert.Equal(new object[] { "P1", "Spices", "salt" }, new object[] { (string)p["uid"], (string)p["aisle"], (string)p["ingredient"] });

            var n = Pushed(menu);
            Assert.Equal(new object[] { "M1", "Party", 2, "Saturday" }, new object[] { (string)n["uid"], (string)n["name"], (int)n["order_flag"], (string)n["notes"] });

            // A Status of "deleted" must be pushed as deleted: true.
            var i = Pushed(new MenuItem { Uid = "I1", Name = "Soup", OrderFlag = 6, Recipe = recipe, Menu = menu, Status = "deleted" });
            Assert.Equal(new object[] { "I1", "Soup", 6, "R1", "M1", true }, new object[] { (string)i["uid"], (string)i["name"], (int)i["order_flag"], (string)i["recipe_uid"], (string)i["menu_uid"], (bool)i["deleted"] });
            // The menu, with no deleted status, must push deleted: false.
            Assert.False((bool)n["deleted"]);
        }
    }
}
