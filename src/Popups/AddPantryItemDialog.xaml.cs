/*
 * Lets the user add ingredients to the pantry by picking them from a list that narrows as they
 * type. Ingredients are read through a separate IngredientContext that the dialog creates in its
 * constructor and disposes on unload. Pantry items are written through the base Context. Each
 * row's Add button stores a pantry item unless one with the same name and aisle already exists. It
 * then clears the search box, which brings back the full list.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Paprika.Base;
using Paprika.Data;
using Paprika.Misc;
using Paprika.Utils;

using GalaSoft.MvvmLight.Messaging;

namespace Paprika.Popups
{
    /// <summary>
    /// Interaction logic for AddPantryItemDialog.xaml
    /// </summary>
    public partial class AddPantryItemDialog : BaseWindow
    {
        /// <summary>
        /// This context is owned by the dialog and is used only to read ingredients. It is disposed
        /// in WindowUnloaded.
        /// </summary>
        private IngredientContext _ingredientContext;

        public AddPantryItemDialog() : base()
        {
            this.InitializeComponent();

            _ingredientContext = new IngredientContext();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            RefreshData();
            searchBox.Focus();
        }

        protected override void WindowUnloaded(object sender, RoutedEventArgs e)
        {
            _ingredientContext.Dispose();
        }

        private void AddClicked(object sender, RoutedEventArgs e)
        {
            // The row's Add button inherits that row's Ingredient as its DataContext.
            var ingredient = ((Button)sender).DataContext as Ingredient;
            SavePantryItem(ingredient);

            // Clearing the text raises SearchBoxTextChanged, which refreshes the grid back to all
            // ingredients.
            searchBox.Text = "";
        }

        protected void SearchBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshData();
        }

        private void RefreshData()
        {
            var ingredients = _ingredientContext.Ingredients.Select(i => i);

            // The lowercased text is matched as a prefix of either Name or Pluralized. An empty
            // box skips the filter and lists every ingredient.
            var searchText = searchBox.Text.ToLower();
            if (searchText.Length > 0)
            {
                ingredients = ingredients.Where(i => i.Name.StartsWith(searchText) || i.Pluralized.StartsWith(searchText));
            }

            // ToList runs the query immediately, so the grid holds a fixed snapshot sorted by
            // Name.
            gridView.ItemsSource = ingredients.OrderBy(i => i.Name).ToList();
        }

        private void SavePantryItem(Ingredient ingredient)
        {
            var existingPantryItem = FindExistingPantryItem(ingredient);
            // A duplicate is skipped silently: nothing is saved, no message is shown, and no
            // update is broadcast.
            if (existingPantryItem == null)
            {
                var pantryItem = Context.PantryItems.Create();
                pantryItem.Initialize();
                pantryItem.Ingredient = ingredient.Name;
                pantryItem.Aisle = ingredient.Aisle;
                Context.PantryItems.Add(pantryItem);
                Context.SaveChanges();

                MessengerUtil.SendEntityUpdated(Messenger.Default, "pantry", ChangeSource.UI, null);
            }
        }

        private PantryItem FindExistingPantryItem(Ingredient ingredient)
        {
            // A match needs both the name and the aisle to be equal, so the same ingredient in a
            // different aisle counts as new.
            return Context.PantryItems.Where(i => i.Ingredient == ingredient.Name && i.Aisle == ingredient.Aisle).FirstOrDefault();
        }
    }
}
