/*
 * Shows a category tree beside a recipe list inside a recipe container view, and passes the list's
 * add, show, edit and duplicate requests on to that container. Selecting a tree item sets the
 * list's Category to the item's category, or to the item's name when it has no category. Loaded
 * attaches the tree and list handlers and Unloaded detaches the same set, so the two lists must
 * stay matched. ViewWillAppear and ViewWillDisappear go to the container, while the
 * IRecipeContainer methods pass them to the base class and to both child views.
 */
using System;
using GalaSoft.MvvmLight.CommandWpf;
using Paprika.Base;
using Paprika.Billing;
using Paprika.Data;
using Paprika.Popups;
using Paprika.Utils;
using Paprika.ViewModel;
using System.Windows;
using System.Windows.Controls;
using Paprika.Misc;
using System.Linq;

namespace Paprika.Views
{
	/// <summary>
	/// Interaction logic for CategoriesView.xaml
	/// </summary>
	public partial class CategoriesView : BaseUserControl, IRecipeContainer
	{
		public CategoriesView()
        {
            InitializeComponent();
            // Binding to itself lets the XAML resolve bindings against this control's own members.
            DataContext = this;
        }

		protected override void Control_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			categoriesTreeView.ChooseCategoriesMode = false;
            
            // These handlers are attached on every Loaded; Control_Unloaded detaches them, so each
            // is attached once.
            categoriesTreeView.treeView.SelectionChanged += TreeViewSelectionChanged;
            categoriesTreeView.RecipesDropCompleted += new EventHandler(categoriesTreeView_RecipesDropCompleted);
			// The command is replaced, not added to, on each Loaded, so repeated loads leave one
			// command on the button.
			AddButton.Command = new RelayCommand(categoriesTreeView.CreateNewCategory);
            
            recipesView.AddRecipe += AddRecipe;
            recipesView.ShowRecipe += ShowRecipe;
            recipesView.EditRecipe += EditRecipe;
            recipesView.DuplicateRecipe += DuplicateRecipe;
        }

        void categoriesTreeView_RecipesDropCompleted(object sender, EventArgs e)
        {
            // Once recipes dropped onto the tree have been handled, the grid's selection is
            // emptied.
            recipesView.recipesGridView.SelectedItems.Clear();
        }
		
		protected override void Control_Unloaded(object sender, System.Windows.RoutedEventArgs e)
		{
            categoriesTreeView.treeView.SelectionChanged -= TreeViewSelectionChanged;
            categoriesTreeView.RecipesDropCompleted -= categoriesTreeView_RecipesDropCompleted;
            recipesView.AddRecipe -= AddRecipe;
            recipesView.ShowRecipe -= ShowRecipe;
            recipesView.EditRecipe -= EditRecipe;
            recipesView.DuplicateRecipe -= DuplicateRecipe;
		}

		public override void ViewWillAppear()
		{
			recipeContainerView.ViewWillAppear();
		}
		
		public override void ViewWillDisappear()
		{
			recipeContainerView.ViewWillDisappear();
		}
		
		#region IRecipeContainer
		public void ViewWillAppearInRecipeContainer()
		{
			// Calls the base directly, because this class's own ViewWillAppear override forwards
			// to the container instead.
			base.ViewWillAppear();
			categoriesTreeView.ViewWillAppear();
            recipesView.ViewWillAppear();
        }
		
		public void ViewWillDisappearInRecipeContainer()
		{
			base.ViewWillDisappear();
			categoriesTreeView.ViewWillDisappear();
            recipesView.ViewWillDisappear();
        }
		#endregion
        
        public void AddRecipe()
        {
            // Check recipe limit
            if (!PurchaseManager.Shared.CheckRecipeLimit())
            {
                // Show is not modal, so the method returns at once and the editor is not opened
                // while the limit is reached.
                new ActivationDialog(syncUnavailable: false, recipeLimit: true) { Owner = Window.GetWindow(this) }.Show();
                return;
            }
            
            // A null recipe opens the editor for a brand-new recipe.
            recipeContainerView.EditRecipe(null, null, null);
        }

        private void AddRecipe(object sender, EventArgs e)
        {
            AddRecipe();
        }

        private void ShowRecipe(object sender, ShowRecipeEventArgs e)
        {
            recipeContainerView.ShowRecipe(e.Recipe);
        }

        private void EditRecipe(object sender, EditRecipeEventArgs e)
        {
            // Existing photo bytes are read from disk and handed to the editor; a recipe with no
            // PhotoPath passes null.
            byte[] currentPhoto = e.Recipe.PhotoPath != null ?
                System.IO.File.ReadAllBytes(e.Recipe.PhotoPath) : null;
            
            recipeContainerView.EditRecipe(e.Recipe, null, currentPhoto);
        }

        private void DuplicateRecipe(object sender, EditRecipeEventArgs e)
        {
            // Duplicate the recipe
            var duplicateRecipe = Context.Recipes.Create();
            // The copy is not added to Context here; the editor's save treats a recipe with Id 0
            // as new and adds it then.
            duplicateRecipe.Initialize();
            e.Recipe.CopyTo(duplicateRecipe);
            
            // Duplicate categories
            var categories = e.Recipe.Categories.ToList();

            // Duplicate photo
            byte[] currentPhoto = e.Recipe.PhotoPath != null ?
                System.IO.File.ReadAllBytes(e.Recipe.PhotoPath) : null;
            
            recipeContainerView.EditRecipe(duplicateRecipe, null, currentPhoto, categories);
        }

        void TreeViewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (categoriesTreeView.treeView.SelectedItem is CategoryTreeItemViewModel selectedItem)
            {
                // BeginInvoke defers the update until the selection change has finished
                // dispatching.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The cast to object lets ?? choose between the category entity and the name
                    // string.
                    recipesView.Category = selectedItem.Category ?? (object)selectedItem.Name;
                }));
            }
        }
	}
}
