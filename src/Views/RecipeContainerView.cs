/*
 * Wraps the content it holds at initialization in a grid together with a RecipeView and an
 * EditRecipeView, and keeps just one of the three visible. Events from the child views drive the
 * switching: Edit and Duplicate in the recipe view open the editor and remember to return to the
 * recipe, while the public EditRecipe opens it and returns to the content. Saving or cancelling
 * goes back to the remembered view, and Close goes back to the content. Each switch tells the
 * outgoing view it will disappear and the incoming one it will appear. For the plain content,
 * which is not a BaseUserControl, the parent gets those calls through IRecipeContainer if it
 * implements it.
 */
using Paprika.Base;
using Paprika.Data;
using Paprika.Popups;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Paprika.Views
{    
    /// <summary>
    /// Carries the recipe for the edit, duplicate and save events raised by the child views.
    /// </summary>
    public class EditRecipeEventArgs : EventArgs { public Recipe Recipe { get; set; } public EditRecipeEventArgs(Recipe recipe) { Recipe = recipe; } }
    public class ShowRecipeEventArgs : EventArgs { public Recipe Recipe { get; set; } public ShowRecipeEventArgs(Recipe recipe) { Recipe = recipe; } }

    public class RecipeContainerView : BaseUserControl
    {
        private Grid grid;
        private ContentPresenter contentPresenter;
        private RecipeView recipeView;
        private EditRecipeView editRecipeView;

        /// <summary>
        /// The view to show after the editor is saved or cancelled.
        /// </summary>
        private RecipeContainerType returnToView;
        private RecipeContainerType _currentType;
        /// <summary>
        /// Indexes the grid's children by enum value, so the code relies on RecipeContainerType
        /// matching the order used in OnInitialized: content presenter, recipe view, edit view.
        /// </summary>
        private UIElement CurrentView { get { return grid.Children[(int)_currentType]; } }

        public RecipeContainerView()
        {
            // Starts on the content, the only child that OnInitialized leaves visible.
            _currentType = RecipeContainerType.Content;
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            contentPresenter = new ContentPresenter();
            // The existing Content is taken into the presenter before Content is replaced by the
            // grid below.
            contentPresenter.Content = Content;

            recipeView = new RecipeView();
            recipeView.Visibility = Visibility.Collapsed;
            recipeView.EditRecipe += EditRecipe;
            recipeView.CloseRecipe += CloseRecipe;
            recipeView.DuplicateRecipe += DuplicateRecipe;

            editRecipeView = new EditRecipeView();
            editRecipeView.Visibility = Visibility.Collapsed;
            editRecipeView.RecipeEdited += RecipeEdited;
            editRecipeView.RecipeEditCancelled += RecipeEditCancelled;

            grid = new Grid();
            grid.Children.Add(contentPresenter);
            grid.Children.Add(recipeView);
            grid.Children.Add(editRecipeView);

            Content = grid;
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();

            if (CurrentView is BaseUserControl)
            {
                ((BaseUserControl)CurrentView).ViewWillAppear();
            }
            else
            {
                var container = Parent as IRecipeContainer;
                if (container != null) container.ViewWillAppearInRecipeContainer();
            }
        }

        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();

            if (CurrentView is BaseUserControl)
            {
                ((BaseUserControl)CurrentView).ViewWillDisappear();
            }
            else
            {
                var container = Parent as IRecipeContainer;
                if (container != null) container.ViewWillDisappearInRecipeContainer();
            }
        }

        public void EditRecipe(Recipe recipe, BitmapSource newPhoto = null, byte[] currentPhoto = null, List<RecipeCategory> categories = null)
        {
            editRecipeView.CurrentPhoto = currentPhoto;
            editRecipeView.NewPhoto = newPhoto;
            editRecipeView.SelectedCategories = categories;
            editRecipeView.Recipe = recipe;

            UpdateSelectedView(RecipeContainerType.EditRecipe);
            // Focus is set after the switch, because a collapsed element cannot take keyboard
            // focus.
            editRecipeView.FocusName();

            // Callers from the recipe view overwrite this with Recipe right after the call.
            returnToView = RecipeContainerType.Content;
        }

        public void ShowRecipe(Recipe recipe)
        {
            recipeView.CurrentRecipe = recipe;

            UpdateSelectedView(RecipeContainerType.Recipe);
        }

        private void EditRecipe(object sender, EditRecipeEventArgs e)
        {
            // Reads the current photo file into memory for the editor; a recipe without a photo
            // path passes null.
            var currentPhoto = e.Recipe.PhotoPath != null
                ? System.IO.File.ReadAllBytes(e.Recipe.PhotoPath)
                : null;

            EditRecipe(e.Recipe, null, currentPhoto);

            returnToView = RecipeContainerType.Recipe;
        }

        private void DuplicateRecipe(object sender, EditRecipeEventArgs e)
        {
            // The copy is created and filled from the original, and the original's categories are
            // passed to the editor as a separate list.
            var copy = Context.Recipes.Create();
            copy.Initialize();
            e.Recipe.CopyTo(copy);

            List<RecipeCategory> categories = e.Recipe.Categories.ToList();

            var currentPhoto = e.Recipe.PhotoPath != null
               ? System.IO.File.ReadAllBytes(e.Recipe.PhotoPath)
               : null;

            EditRecipe(copy, null, currentPhoto, categories);

            returnToView = RecipeContainerType.Recipe;
        }

        /// <summary>
        /// Closing a recipe always goes back to the content.
        /// </summary>
        private void CloseRecipe(object sender, EventArgs e)
        {
            UpdateSelectedView(RecipeContainerType.Content);
        }

        void RecipeEditCancelled(object sender, EventArgs e)
        {
            UpdateSelectedView(returnToView);
        }

        private void RecipeEdited(object sender, EditRecipeEventArgs e)
        {
            // A copy saved from the recipe view is shown there in place of the recipe it was made
            // from.
            if (returnToView == RecipeContainerType.Recipe && recipeView.CurrentRecipe != e.Recipe)
            {
                recipeView.CurrentRecipe = e.Recipe;
            }
            // Save or cancel both end on the view recorded in returnToView.
            UpdateSelectedView(returnToView);
        }

        /// <summary>
        /// Does nothing when the requested view is already shown. Going from the content to the
        /// editor, for example, calls ViewWillDisappearInRecipeContainer on the parent, collapses
        /// the presenter, calls ViewWillAppear on the edit view and makes it visible.
        /// </summary>
        private void UpdateSelectedView(RecipeContainerType type)
        {
            if (_currentType == type) return;

            var currentView = grid.Children[(int)_currentType] as FrameworkElement;

            if (currentView is BaseUserControl)
            {
                ((BaseUserControl)currentView).ViewWillDisappear();
            }
            else
            {
                var container = Parent as IRecipeContainer;
                if (container != null) container.ViewWillDisappearInRecipeContainer();
            }

            currentView.Visibility = Visibility.Collapsed;

            var newView = grid.Children[(int)type] as FrameworkElement;

            if (newView is BaseUserControl)
            {
                ((BaseUserControl)newView).ViewWillAppear();
            }
            else
            {
                var container = Parent as IRecipeContainer;
                if (container != null) container.ViewWillAppearInRecipeContainer();
            }

            newView.Visibility = Visibility.Visible;

            _currentType = type;
        }
    }
}
