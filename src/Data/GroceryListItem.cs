using System;
using System.Collections.Specialized;
using Paprika.Ingredients;
using Paprika.Properties;

namespace Paprika.Data {
    /// <summary>
    /// One line of the grocery list. RecipeName is the recipe it came from, or null for the
    /// user's own items.
    /// </summary>
    public class GroceryListItem : ISyncItemBase {
        /// <summary>
        /// The grocery list entry that stands for every item.
        /// </summary>
        public const string EntireGroceryList = "Entire Grocery List";
        /// <summary>
        /// The grocery list entry for the items without a recipe.
        /// </summary>
        public const string MyItems = "My Items";

        public int Id { get; set; }
        public string Uid { get; set; }
        public string Status { get; set; }
        public string Name { get; set; }
        public string Aisle { get; set; }
        public string Ingredient { get; set; }
        public string RecipeName { get; set; }
        public bool Purchased { get; set; }
        public int OrderFlag { get; set; }

        public void Initialize() {
            Uid = Guid.NewGuid().ToString();
            Status = ItemSyncStatus.MODIFIED;
            Purchased = false;
        }

        /// <summary>
        /// The section name when the list is grouped by aisle; never null.
        /// </summary>
        public string GetAisle() {
            return String.IsNullOrEmpty(Aisle) ? "Miscellaneous" : Aisle;
        }

        /// <summary>
        /// The section name when the list is grouped by recipe; never null.
        /// </summary>
        public string GetRecipeTitle() {
            return String.IsNullOrEmpty(RecipeName) ? MyItems : RecipeName;
        }

        /// <summary>
        /// Sets the name, and the aisle and ingredient the parser finds in it.
        /// </summary>
        public void SetNameAndUpdateAisle(string name) {
            string ingredient;
            Name = name;
            Aisle = IngredientParser.SharedParser.GetAisle(name, out ingredient);
            Ingredient = ingredient;
        }

        /// <summary>
        /// The keys PaprikaSyncService reads when it pulls grocery items.
        /// </summary>
        public OrderedDictionary ToDictionary() {
            return new OrderedDictionary {
                { "uid", Uid },
                { "name", Name },
                { "order_flag", OrderFlag },
                { "aisle", Aisle },
                { "recipe", RecipeName },
                { "purchased", Purchased },
                { "ingredient", Ingredient },
                { "deleted", Status == ItemSyncStatus.DELETED }
            };
        }

        /// <summary>
        /// A user's delete: logged in, the item is marked for the next sync to push; otherwise it
        /// is removed at once.
        /// </summary>
        public void DeleteObject() {
            if (IsLoggedIn()) {
                Status = ItemSyncStatus.DELETED;
            } else {
                DeleteObjectFromSync();
            }
        }

        /// <summary>
        /// Removes the item from MainContext; the caller saves.
        /// </summary>
        public void DeleteObjectFromSync() {
            PaprikaContext.MainContext.GroceryListItems.Remove(this);
        }

        public bool IsLoggedIn() {
            return !String.IsNullOrEmpty(Settings.Default.AccountEmail);
        }
    }
}
