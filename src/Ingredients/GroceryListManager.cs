/*
 * Builds the grocery list view from stored grocery items. FetchGroceryList filters out items whose
 * Status is "deleted", narrows by purchase state and recipe, sorts by aisle or recipe, and walks
 * the sorted items into sections. Within a section it can merge items of the same ingredient into
 * one ConsolidatedItem through the shared parser. Each ConsolidatedItem wraps its underlying
 * items, so reading or setting Purchased works across all of them. ClearGroceryList and
 * DeleteItemsForRecipe call DeleteObject on matching items, save the context and broadcast a
 * "groceries" update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using Paprika.Data;
using Paprika.Misc;
using Paprika.Utils;

namespace Paprika.Ingredients
{
    public class ConsolidatedItem
    {
        public string Name { get; set; }
        public string Aisle { get; set; }
        public string Ingredient { get; set; }
        public string RecipeName { get; set; }
        public bool InPantry { get; set; }

        public List<GroceryListItem> Items { get; set; }

        public string RecipeTitle
        {
            get
            {
                return string.IsNullOrEmpty(RecipeName) ? "My Items" : RecipeName;
            }
        }

        /// <summary>
        /// True only when the group has at least one item and every item is purchased, so an empty
        /// group reads as not purchased.
        /// </summary>
        public bool Purchased
        {
            get
            {
                if (Items.Count == 0)
                {
                    return false;
                }

                foreach (var item in Items)
                {
                    if (!item.Purchased)
                    {
                        return false;
                    }
                }

                return true;
            }

            // Writes the value to every underlying item and sets each Status to "modified"; on an
            // empty group nothing changes.
            set
            {
                foreach (var item in Items)
                {
                    item.Purchased = value;
                    item.Status = "modified";
                }
            }
        }

        public ConsolidatedItem()
        {
            Items = new List<GroceryListItem>();
        }
    }

    public class SectionInfo
    {
        public string Name { get; set; }
        public List<ConsolidatedItem> Objects { get; set; }

        public SectionInfo(string name)
        {
            Name = name;
            Objects = new List<ConsolidatedItem>();
        }
    }

    public class GroceryListManager
    {
        private PaprikaContext _context;
        private IngredientParser _parser;

        public GroceryListManager()
        {
            _parser = IngredientParser.SharedParser;
            _context = PaprikaContext.MainContext;
        }

        public List<ConsolidatedItem> FetchGroceryList(GroceryListFilterType filterType, string selectedRecipe)
        {
            List<ConsolidatedItem> consolidatedItems = new List<ConsolidatedItem>();
            // Both settings are read once per call, and showConsolidated may be switched off below
            // for single-recipe views.
            bool showAisles = Properties.Settings.Default.GroceryListAisles;
            bool showConsolidated = Properties.Settings.Default.GroceryListConsolidation;

            var ingredients = _context.GroceryListItems.Where(i => i.Status != "deleted");
            if (filterType == GroceryListFilterType.Purchased)
            {
                ingredients = ingredients.Where(i => i.Purchased == true);
            }
            else if (filterType == GroceryListFilterType.Unpurchased)
            {
                ingredients = ingredients.Where(i => i.Purchased == false);
            }

            // A null selection or the whole-list marker keeps every recipe. The "My Items" marker
            // keeps only items with no recipe, and any other value keeps just that recipe.
            // Consolidation is off in both filtered cases.
            if (selectedRecipe != null && !selectedRecipe.Equals(GroceryListItem.EntireGroceryList))
            {
                if (selectedRecipe.Equals(GroceryListItem.MyItems))
                {
                    ingredients = ingredients.Where(i => i.RecipeName == null);
                    showConsolidated = false;
                }
                else
                {
                    ingredients = ingredients.Where(i => i.RecipeName == selectedRecipe);
                    showConsolidated = false;
                }
            }

            // The sort key must match the section name used in the loop below. A new section
            // starts only when the name changes, so unsorted input would split one aisle or recipe
            // into several sections.
            if (showAisles)
            {
                ingredients = ingredients.OrderBy(i => i.Aisle).ThenBy(i => i.Ingredient).ThenBy(i => i.Name.ToLower());
            }
            else 
            {
                ingredients = ingredients.OrderBy(i => i.RecipeName).ThenBy(i => i.Ingredient).ThenBy(i => i.Name.ToLower());
            }

            
            // Sections are not returned. Each one only limits which earlier entries a later item
            // may be merged into.
            SectionInfo currentSection = null;

            foreach (GroceryListItem item in ingredients)
            {
                string sectionName = showAisles ? item.GetAisle() : item.GetRecipeTitle();
               
                // For example, aisles sorted as Dairy, Dairy, Produce give two sections. The
                // second Dairy item can join the first, but a Produce item cannot.
                if (currentSection == null || !currentSection.Name.Equals(sectionName))
                {
                    currentSection = new SectionInfo(sectionName);
                }

                bool needsNew = true;
                if (showConsolidated)
                {
                    List<ConsolidatedItem> list = FilterConsolidatedItems(currentSection, item.Ingredient);
                    foreach (var consolidatedItem in list)
                    {    
                        string consolidatedName;
                        // Each same-ingredient entry in the section is tried in order. The first
                        // entry the parser can merge with takes the merged name and the item, and
                        // the search stops.
                        if (_parser.ConsolidateItems(consolidatedItem.Name, item.Name, item.Ingredient, out consolidatedName))
                        {
                            // If we could consolidate the item then just update our 
                            // item and outta here.
                            consolidatedItem.Name = consolidatedName;
                            consolidatedItem.Items.Add(item);
                            needsNew = false;
                            break;
                        }
                    }
                }

                // otherwise create a new list item to add
                if (needsNew)
                {
                    // The same object goes into both the section and the returned list, so later
                    // merges into it show up in the result.
                    var newItem = new ConsolidatedItem();
                    newItem.Name = item.Name;
                    newItem.Aisle = item.Aisle;
                    newItem.Ingredient = item.Ingredient;
                    newItem.RecipeName = item.RecipeName;
                    newItem.Items.Add(item);

                    currentSection.Objects.Add(newItem);
                    consolidatedItems.Add(newItem);
                }
            }

            return consolidatedItems;
        }

        public void ClearGroceryList(bool clearAll)
        {
            var ingredients = _context.GroceryListItems.Where(i => i.Status != "deleted");
            // With clearAll false, only purchased items are removed and unpurchased ones stay.
            if (!clearAll)
            {
                ingredients = ingredients.Where(i => i.Purchased == true);
            }

            foreach (GroceryListItem item in ingredients)
            {
                item.DeleteObject();
            }

            // Changes are saved once after the loop, then listeners get a "groceries" update with
            // UI as the source.
            _context.SaveChanges();
            MessengerUtil.SendEntityUpdated(Messenger.Default, "groceries", ChangeSource.UI, null);
        }

        public void DeleteItemsForRecipe(string recipe)
        {
            // Only items whose RecipeName equals the given recipe are removed. The save and
            // notification follow the same order as in ClearGroceryList.
            var ingredients = _context.GroceryListItems.Where(i => i.Status != "deleted").Where(i => i.RecipeName == recipe);
            foreach (GroceryListItem item in ingredients)
            {
                item.DeleteObject();
            }

            _context.SaveChanges();
            MessengerUtil.SendEntityUpdated(Messenger.Default, "groceries", ChangeSource.UI, null);
        }

        private List<ConsolidatedItem> FilterConsolidatedItems(SectionInfo section, string ingredient)
        {
            // Items with no ingredient never merge. The empty list makes the caller create a new
            // entry.
            if (string.IsNullOrEmpty(ingredient))
            {
                return new List<ConsolidatedItem>();
            }

            return section.Objects.Where(i => i.Ingredient == ingredient).ToList();
        }
    }
}
