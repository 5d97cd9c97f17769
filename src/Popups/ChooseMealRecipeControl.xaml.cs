/*
 * Lets the user pick one recipe and report the choice through Done or Cancel events. Listing and
 * refreshing come from BaseRecipesControl. The constructor points the inherited list, search box
 * and empty label members at this control's own elements.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Paprika.Base;
using Paprika.Data;

namespace Paprika.Popups
{
    /// <summary>
    /// Interaction logic for ChooseMealRecipeControl.xaml
    /// </summary>
    public partial class ChooseMealRecipeControl : BaseRecipesControl
    {
        /// <summary>
        /// Reads the list's selection, so the value is null until a recipe is selected.
        /// </summary>
        public Data.Recipe Recipe
        {
            get { return (Data.Recipe)listBox.SelectedItem; }
            set { listBox.SelectedItem = value; }
        }

        public event EventHandler ChooseRecipeCompleted;
        public event EventHandler ChooseRecipeCancelled;

        public ChooseMealRecipeControl()
            : base()
        {
            this.InitializeComponent();

            // The inherited members are assigned right after InitializeComponent, before the
            // control loads, so the Recipe property and RefreshData work with this control's named
            // elements.
            listBox = chooseRecipeListBox;
            searchBox = chooseRecipeSearchBox;
            emptyLabel = chooseRecipeEmptyLabel;
        }

        protected override void Control_Loaded(object sender, RoutedEventArgs e)
        {
            // The base load handler runs first, and then the recipe list is refreshed.
            base.Control_Loaded(sender, e);
            RefreshData();
        }

        private void DoneClicked(object sender, RoutedEventArgs e)
        {
            // If no handler is attached, Done and Cancel do nothing.
            if (ChooseRecipeCompleted != null)
                ChooseRecipeCompleted(this, new EventArgs());
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            if (ChooseRecipeCancelled != null)
                ChooseRecipeCancelled(this, new EventArgs());
        }
    }
}
