/*
 * Turns the ingredient lines of a set of recipes into grocery list items, merges them with the
 * shared IngredientParser, and shows the merged rows. Rows not marked as in the pantry are
 * preselected. Save stores every underlying item of each selected row, broadcasts a "groceries"
 * update, and closes with a true DialogResult.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using Paprika.Base;
using Paprika.Ingredients;
using Paprika.Misc;
using Paprika.Utils;

using GalaSoft.MvvmLight.Messaging;

namespace Paprika.Popups
{
    /// <summary>
    /// Interaction logic for ChooseIngredientsDialog.xaml
    /// </summary>
    public partial class ChooseIngredientsDialog : BaseWindow
    {
        /// <summary>
        /// Recipes must be assigned before the window loads, because RefreshData iterates it.
        /// </summary>
        public List<Data.Recipe> Recipes { get; set; }

        public ChooseIngredientsDialog()
            : base()
        {
            this.InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            RefreshData();
        }

        private void SaveClicked(object sender, RoutedEventArgs e)
        {
            foreach (var item in gridView.SelectedItems)
            {
                // Each selected row is a ConsolidatedItem. All of its underlying Items are stored,
                // so a merged row adds one grocery entry per source line.
                var consolidatedItem = (ConsolidatedItem)item;

                foreach (var subitem in consolidatedItem.Items)
                {
                    Context.GroceryListItems.Add(subitem);
                    // Changes are committed after each individual item is added.
                    Context.SaveChanges();
                }
            }

            MessengerUtil.SendEntityUpdated(Messenger.Default, "groceries", ChangeSource.UI, null);

            DialogResult = true;
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        protected void RefreshData()
        {
            var items = new List<Data.GroceryListItem>();

            foreach (var recipe in Recipes)
            {
                var lines = Data.Recipe.SplitIngredients(recipe.ScaledIngredients, false);
                foreach (var line in lines)
                {
                    // Items are created here but are not added to the context until Save. Rows the
                    // user leaves unselected are simply dropped.
                    var item = Context.GroceryListItems.Create();
                    item.Initialize();
                    // The item's name and aisle both come from the raw ingredient line.
                    item.SetNameAndUpdateAisle(line);
                    item.RecipeName = recipe.Name;
                    item.Purchased = false;
                    items.Add(item);
                }
            }

            // The grid shows the merged rows, not the individual items built above.
            var itemsConsolidated = IngredientParser.SharedParser.ConsolidateGroceryListItems(items);
            gridView.ItemsSource = itemsConsolidated;

            //automatically select the food items we probably need
            foreach (var item in itemsConsolidated.Where(i => !i.InPantry))
            {
                gridView.SelectedItems.Add(item);
            }
        }
    }
}
