using System.Collections.Generic;
using System.Windows;

using Paprika.Base;
using Paprika.Data;

namespace Paprika.Popups
{
    /// <summary>
    /// Interaction logic for EditCategoriesDialog.xaml
    /// </summary>
    public partial class EditCategoriesDialog : BaseWindow
    {
        /// <summary>
        /// The tree checks these categories and adds or removes each one the user checks or
        /// unchecks. It works on a copy, so the caller's list stays as it was when the dialog is
        /// cancelled; after a true result this returns the checked categories.
        /// </summary>
        public List<RecipeCategory> SelectedRecipeCategories
        {
            get { return categoriesTreeView.SelectedRecipeCategories; }
            set { categoriesTreeView.SelectedRecipeCategories = value != null ? new List<RecipeCategory>(value) : new List<RecipeCategory>(); }
        }

        public EditCategoriesDialog()
            : base()
        {
            this.InitializeComponent();

            // In choose mode the tree's check handlers use the list without a null check.
            SelectedRecipeCategories = null;
        }

        private void DoneClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
