/*
 * Shows the recipe collection either in an editable grid or in a list box, choosing by which
 * control is visible and keeping the choice in user settings. A context menu built in code serves
 * both controls; its RelayCommands are enabled from the current selection and either raise events
 * for a host to open, add, edit or duplicate recipes, or act directly by deleting, printing,
 * emailing, exporting or toggling favorites. Inline changes in the grid (cell edits, rating stars,
 * favorite checkboxes) go through SaveRecipeAfterEdit, which saves the data context and broadcasts
 * an update message. ResetFiltersAndSort copies the base class's filter and sort state into the
 * grid's descriptors, and the time, difficulty and servings columns get custom numeric sorts.
 * While a row edit or drag is under way, RefreshData only sets _needsRefresh and RowEditEnded runs
 * the deferred refresh; search typing is debounced by a 300 ms timer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Paprika.Base;
using Paprika.Commands;
using Paprika.Controls;
using Paprika.Data;
using Paprika.Exporters;
using Paprika.Misc;
using Paprika.Popups;
using Paprika.Properties;
using Paprika.Utils;
using Paprika.Windows.Utils;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using HockeyApp;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using Telerik.Windows.DragDrop;

namespace Paprika.Views
{
    public partial class RecipesView : BaseRecipesControl
    {
        /// <summary>
        /// The view does not open editors or detail pages itself; these events hand the recipe to
        /// whoever listens, and each is raised only when a handler is attached.
        /// </summary>
        public event EventHandler AddRecipe;
        public event EventHandler<ShowRecipeEventArgs> ShowRecipe;
        public event EventHandler<EditRecipeEventArgs> EditRecipe;
        public event EventHandler<EditRecipeEventArgs> DuplicateRecipe;

        /// <summary>
        /// Set in PreviewMouseDown when the press lands on an editable cell that is already
        /// current. PreviewMouseUp uses it to start editing, and OnDragInitialize uses it to cancel
        /// a drag out of the cell being edited. It is cleared on every left-button mouse up.
        /// </summary>
        private bool _mouseDownOnCurrentCell;

        /// <summary>
        /// Reads the selection from whichever control is visible, so every command acts on the
        /// visible selection and any selection in the hidden control is ignored. It is re-read from
        /// the control on each access.
        /// </summary>
        private IEnumerable<Recipe> SelectedItems
        {
            get
            {
                if (!IsGridView)
                {
                    return listBox.SelectedItems.Cast<Recipe>();
                }
                else
                {
                    return recipesGridView.SelectedItems.Cast<Recipe>();
                }
            }
        }

        /// <summary>
        /// Null when nothing is selected in the visible control or when the selected object is not
        /// a Recipe.
        /// </summary>
        private Recipe SelectedItem
        {
            get { return (IsGridView ? recipesGridView.SelectedItem : listBox.SelectedItem) as Recipe; }
        }

        /// <summary>
        /// Visibility is the only record of the current mode: SetViewMode makes one control Visible
        /// and the other Hidden, and every mode check in this class reads it from here.
        /// </summary>
        private bool IsGridView
        {
            get { return recipesGridView.Visibility == Visibility.Visible; }
        }

        private enum ViewMode
        {
            List,
            Grid
        }

        /// <summary>
        /// Choices for the grid's difficulty column, assigned in Control_Loaded.
        /// </summary>
        private List<string> Difficulties = new List<string>
		{
            "", "Easy", "Medium", "Hard"
		};

        /// <summary>
        /// A new menu is built on each Loaded and attached to both the grid and the list box, so
        /// one set of commands serves both modes.
        /// </summary>
        private RadContextMenu _recipesListContextMenu;
        /// <summary>
        /// Kept so ContextMenuOpened can set its check mark from the selected recipe's OnFavorites.
        /// </summary>
        private RadMenuItem favoritesContextMenuItem;

        /// <summary>
        /// Points the base class's listBox, searchBox and emptyLabel fields at this view's
        /// controls, so the shared base logic works against them.
        /// </summary>
        public RecipesView()
        {
            InitializeComponent();

            listBox = recipesListBox;
            searchBox = recipesSearchBox;
            emptyLabel = recipesEmptyLabel;
        }

        /// <summary>
        /// The menu is built before it is attached to both controls. base.Control_Loaded runs
        /// before the saved view mode is applied, and SetViewMode then refreshes the category
        /// filter and descriptors for the chosen mode.
        /// </summary>
        protected override void Control_Loaded(object sender, RoutedEventArgs e)
        {
            _recipesListContextMenu = new RadContextMenu();
            _recipesListContextMenu.Opened += ContextMenuOpened;

            recipesGridView.KeyboardCommandProvider = new GridKeyboardCommandProvider(recipesGridView);
            recipesGridView.PreviewMouseDown += recipesGridView_PreviewMouseDown;
            recipesGridView.PreviewMouseUp += recipesGridView_PreviewMouseUp;
            recipesGridView.ClipboardPasteMode = GridViewClipboardPasteMode.None;
            recipesGridView.ClipboardCopyMode = GridViewClipboardCopyMode.None;
            BuildRecipesListContextMenu();

            RadContextMenu.SetContextMenu(recipesGridView, _recipesListContextMenu);
            RadContextMenu.SetContextMenu(recipesListBox, _recipesListContextMenu);

            difficultyColumn.ItemsSource = Difficulties;

            DragDropManager.AddDragInitializeHandler(recipesGridView, OnDragInitialize);
            DragDropManager.AddDragInitializeHandler(recipesListBox, OnDragInitialize);

            base.Control_Loaded(sender, e);

            // Any stored value other than "List", including an empty or unset one, opens in Grid
            // mode.
            var mode = Settings.Default.RecipesViewMode;
            SetViewMode(mode == "List" ? ViewMode.List : ViewMode.Grid);

            // Only messages sent with the token "ShowRecipeImagePlaceholder" reach
            // ShowPlaceholderChanged; Control_Unloaded unregisters the same token.
            Messenger.Default.Register<SettingChangedMessage>(this, "ShowRecipeImagePlaceholder", ShowPlaceholderChanged);
        }

        /// <summary>
        /// Takes back what Control_Loaded adds, so the next Loaded adds each once.
        /// </summary>
        protected override void Control_Unloaded(object sender, RoutedEventArgs e)
        {
            recipesGridView.PreviewMouseDown -= recipesGridView_PreviewMouseDown;
            recipesGridView.PreviewMouseUp -= recipesGridView_PreviewMouseUp;
            DragDropManager.RemoveDragInitializeHandler(recipesGridView, OnDragInitialize);
            DragDropManager.RemoveDragInitializeHandler(recipesListBox, OnDragInitialize);
            Messenger.Default.Unregister<SettingChangedMessage>(this, "ShowRecipeImagePlaceholder");
            base.Control_Unloaded(sender, e);
        }

        #region BaseController

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
        }

        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();
        }

        /// <summary>
        /// Reloading during a cell edit or a drag would disturb the edit or the drag, so the
        /// refresh is only flagged through _needsRefresh; recipesGridView_RowEditEnded calls this
        /// method again once the edit is finished.
        /// </summary>
        protected override void RefreshData()
        {
            if (_inEditMode || DragDropManager.IsDragInProgress)
            {
                _needsRefresh = true;
                return;
            }

            base.RefreshData();

            // The grid is bound to recipeCollection only the first time; later refreshes keep that
            // binding and just reapply filters and sort.
            if (recipesGridView.ItemsSource == null)
            {
                recipesGridView.ItemsSource = recipeCollection;
            }

            ResetFiltersAndSort(true, true);
        }

        /// <summary>
        /// Button handler; CreateNewRecipe raises the same event for the "New Recipe" menu command.
        /// </summary>
        private void AddClicked(object sender, RoutedEventArgs e)
        {
            if (AddRecipe != null)
            {
                AddRecipe(this, new EventArgs());
            }
        }

        private void ListBoxRowClicked(object sender, RoutedEventArgs e)
        {
            ShowRecipeCommand();
        }

        private void CreateNewRecipe()
        {
            if (AddRecipe != null)
            {
                AddRecipe(this, new EventArgs());
            }
        }

        /// <summary>
        /// Used by list row clicks and the "Open" menu item; it does nothing when no recipe is
        /// selected or no handler is attached.
        /// </summary>
        private void ShowRecipeCommand()
        {
            if (SelectedItem != null)
            {
                if (ShowRecipe != null)
                {
                    ShowRecipe(this, new ShowRecipeEventArgs(SelectedItem));
                }
            }
        }

        /// <summary>
        /// The Edit menu item is enabled only when OneRecipeIsSelected returns true, which is what
        /// gives the event a selected recipe.
        /// </summary>
        private void EditRecipeCommand()
        {
            if (EditRecipe != null)
            {
                EditRecipe(this, new EditRecipeEventArgs(SelectedItem));
            }
        }

        /// <summary>
        /// Used by commands that act on the whole selection (Delete, Email, Export).
        /// </summary>
        private bool RecipesAreSelected()
        {
            return SelectedItems.Count() > 0;
        }

        /// <summary>
        /// True whenever the control has a SelectedItem, which also holds with several rows
        /// selected; single-recipe commands then act on that one item.
        /// </summary>
        private bool OneRecipeIsSelected()
        {
            return SelectedItem != null;
        }

        /// <summary>
        /// Asks for confirmation, marks every selected recipe deleted, saves once and sends one
        /// removal message listing all of them. Choosing No leaves everything unchanged.
        /// </summary>
        private void DeleteRecipe()
        {
            if (SelectedItems == null || SelectedItems.Count() == 0)
                return;

            // With one recipe selected the prompt shows its trimmed name, as "Delete Pancakes?";
            // with three selected it reads "Delete 3 recipes?".
            var result = MessageBox.Show(string.Format("Delete {0}?", SelectedItems.Count() == 1 ? SelectedItems.First().Name.Trim() : SelectedItems.Count().ToString() + " recipes"),
                "Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Exclamation);

            if (result == MessageBoxResult.Yes)
            {
                // The selection is copied into a list first, so the loop and the message work on
                // one fixed set even if the selection changes while objects are deleted.
                List<object> changedItems = SelectedItems.Cast<object>().ToList();

                foreach (Recipe recipe in changedItems)
                {
                    recipe.DeleteObject();
                }

                Context.SaveChanges();

                // Sent after SaveChanges, so receivers see the removals already stored;
                // ChangeSource.UI marks them as made from this screen.
                MessengerUtil.SendEntityUpdated(Messenger.Default, "recipes", changedItems, ChangeType.Remove, ChangeSource.UI);
            }
        }

        /// <summary>
        /// Hands every selected recipe to ExportHelper, which exports them and starts the email.
        /// </summary>
        private void EmailRecipes()
        {
            ExportHelper.ExportRecipesAndEmail(SelectedItems);
        }

        /// <summary>
        /// Prints only SelectedItem, even when several recipes are selected; the HTML is built with
        /// print defaults and passed to the shared printer.
        /// </summary>
        private void PrintRecipe()
        {
            if (SelectedItem == null)
                return;

            var htmlExporter = new HtmlExporter(HtmlOptions.PrintDefaults);
            string html = htmlExporter.HtmlForRecipe(SelectedItem);

            Printer.Shared.PrintHtml(html);
        }

        /// <summary>
        /// Flipping OnFavorites always counts as a change, so SaveRecipeAfterEdit saves it and
        /// broadcasts the update before the notification text is chosen from the new value.
        /// </summary>
        private void ToggleFavorites()
        {
            Recipe recipe = SelectedItem;
            if (recipe == null)
            {
                return;
            }
            recipe.OnFavorites = !recipe.OnFavorites;
            SaveRecipeAfterEdit(recipe);
            ShowNotification(recipe.OnFavorites ? "Recipe added to favorites." : "Recipe removed from favorites");
        }

        /// <summary>
        /// Opens a modal meal dialog owned by this view's window and preset to this recipe; the
        /// notification appears only when the dialog returns true, so cancelling shows nothing.
        /// </summary>
        private void AddToMealPlanner()
        {
            Recipe recipe = SelectedItem;
            if (recipe == null)
            {
                return;
            }
            var dialog = new EditMealDialog
            {
                Owner = Window.GetWindow(this),
                Kind = MealKind.Recipe,
                Recipe = recipe
            };
            if (dialog.ShowDialog() == true)
            {
                ShowNotification("Recipe added to meal plan.");
            }
        }

        /// <summary>
        /// The grocery dialog receives a one-item list holding the selected recipe; as with the
        /// meal planner, only a true result shows the notification.
        /// </summary>
        private void AddToGroceryList()
        {
            Recipe recipe = SelectedItem;
            if (recipe == null)
            {
                return;
            }
            var dialog = new ChooseIngredientsDialog
            {
                Recipes = new List<Recipe> { recipe },
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true)
            {
                ShowNotification("Recipe added to grocery list.");
            }
        }

        /// <summary>
        /// The host receives the selected recipe in the event args.
        /// </summary>
        private void DuplicateRecipeCommand()
        {
            if (DuplicateRecipe != null)
            {
                DuplicateRecipe(this, new EditRecipeEventArgs(SelectedItem));
            }
        }

        /// <summary>
        /// Exports every selected recipe to one file in the paprikarecipes format; ExportToHtml
        /// below does the same with HTML.
        /// </summary>
        private void ExportToPaprikarecipes()
        {
            ExportHelper.ExportRecipesToFile(SelectedItems, ExportType.Paprikarecipes);
        }

        private void ExportToHtml()
        {
            ExportHelper.ExportRecipesToFile(SelectedItems, ExportType.HTML);
        }

        /// <summary>
        /// Items appear in call order. A true separatorAfter adds a separator after "New Recipe",
        /// "Open", "Delete" and "Email". The two export formats go into an "Export" submenu, and
        /// "Favorites" comes last, after a separator, and is kept in favoritesContextMenuItem.
        /// </summary>
        private void BuildRecipesListContextMenu()
        {
            BuildMenuItem("New Recipe", CreateNewRecipe, null, true);
            BuildMenuItem("Open", ShowRecipeCommand, OneRecipeIsSelected, true);
            BuildMenuItem("Edit", EditRecipeCommand, OneRecipeIsSelected);
            BuildMenuItem("Delete", DeleteRecipe, RecipesAreSelected, true);

            BuildMenuItem("Add to Grocery List", AddToGroceryList, OneRecipeIsSelected);
            BuildMenuItem("Add to Meal Planner", AddToMealPlanner, OneRecipeIsSelected);
            BuildMenuItem("Print", PrintRecipe, OneRecipeIsSelected);
            BuildMenuItem("Email", EmailRecipes, RecipesAreSelected, true);
            BuildMenuItem("Duplicate", DuplicateRecipeCommand, OneRecipeIsSelected);

            RadMenuItem exportItem = new RadMenuItem()
            {
                Header = "Export"
            };
            _recipesListContextMenu.Items.Add(exportItem);

            BuildMenuItem("HTML", ExportToHtml, RecipesAreSelected, false, exportItem);
            BuildMenuItem(".paprikarecipes", ExportToPaprikarecipes, RecipesAreSelected, false, exportItem);

            RadMenuItem separator = new RadMenuItem()
            {
                IsSeparator = true
            };
            _recipesListContextMenu.Items.Add(separator);

            favoritesContextMenuItem = BuildMenuItem("Favorites", ToggleFavorites, OneRecipeIsSelected);
        }

        /// <summary>
        /// With no canExecute, the RelayCommand is built from the action alone, so the item is
        /// always enabled. The separator is appended to the top-level menu, never to parentItem.
        /// The item is returned so callers can keep it.
        /// </summary>
        private RadMenuItem BuildMenuItem(string header, Action action, Func<bool> canExecute = null, bool separatorAfter = false, RadMenuItem parentItem = null)
        {
            RadMenuItem item = new RadMenuItem()
            {
                Header = header,
                Command = canExecute == null ? new RelayCommand(action) : new RelayCommand(action, canExecute)
            };
            if (parentItem != null)
            {
                parentItem.Items.Add(item);
            }
            else
            {
                _recipesListContextMenu.Items.Add(item);
            }

            if (separatorAfter)
            {
                RadMenuItem separator = new RadMenuItem()
                {
                    IsSeparator = true
                };
                _recipesListContextMenu.Items.Add(separator);
            }
            return item;
        }

        /// <summary>
        /// Right-clicking should act on the row under the mouse, so that row is selected before the
        /// commands are used: the grid delegates to ViewUtil.ProcessContextMenuOpened, and the list
        /// box selects the clicked item itself. The Favorites check mark then mirrors the selected
        /// recipe; with nothing selected it is left as it was.
        /// </summary>
        private void ContextMenuOpened(object sender, RoutedEventArgs e)
        {
            var menu = sender as RadContextMenu;

            if (IsGridView)
            {
                ViewUtil.ProcessContextMenuOpened(recipesGridView);
            }
            else
            {
                var clickedItem = menu.GetClickedElement<RadListBoxItem>();
                if (clickedItem != null)
                {
                    clickedItem.IsSelected = true;
                }
            }
            if (SelectedItem != null)
            {
                favoritesContextMenuItem.IsChecked = SelectedItem.OnFavorites;
            }
        }

        #endregion

        #region Recipes display

        /// <summary>
        /// The clicked item's header text decides the mode. SetViewMode runs only when the mode
        /// actually changes, and any other header is ignored.
        /// </summary>
        private void ViewContextItemClick(object sender, RadRoutedEventArgs e)
        {
            var item = e.OriginalSource as RadMenuItem;
            string header = item.Header as string;

            if (header == "Grid")
            {
                if (!IsGridView)
                {
                    SetViewMode(ViewMode.Grid);
                }
            }
            else if (header == "List")
            {
                if (IsGridView)
                {
                    SetViewMode(ViewMode.List);
                }
            }
        }

        /// <summary>
        /// Raised as a cell enters editing; while _inEditMode is set, RefreshData defers its work.
        /// </summary>
        private void recipesGridView_BeginningEdit(object sender, GridViewBeginningEditRoutedEventArgs e)
        {
            _inEditMode = true;
        }

        /// <summary>
        /// Clears the edit flag first, so the deferred RefreshData below is not deferred again.
        /// Only Edit operations are saved, and SaveRecipeAfterEdit skips recipes whose values did
        /// not change.
        /// </summary>
        private void recipesGridView_RowEditEnded(object sender, GridViewRowEditEndedEventArgs e)
        {
            _inEditMode = false;

            if (e.EditOperationType == GridViewEditOperationType.Edit)
            {
                var recipe = e.EditedItem as Recipe;
                SaveRecipeAfterEdit(recipe);
            }

            if (_needsRefresh)
                RefreshData();
        }

        /// <summary>
        /// A recipe the context does not report as modified is neither saved nor broadcast.
        /// Otherwise it is checked for refresh, marked modified with a new hash, and the context is
        /// saved before the update message is queued.
        /// </summary>
        private void SaveRecipeAfterEdit(Recipe recipe)
        {
            if (Context.EntityHasBeenModified(recipe))
            {
                Context.CheckRefreshEntityForUpdate(recipe);
                recipe.MarkModifiedAndCalculateHash();
                Context.SaveChanges();

                // BeginInvoke queues the message on the UI dispatcher, so the event that caused
                // the save (edit end, click, rating change) finishes before listeners run; this
                // view is passed along with it.
                Dispatcher.BeginInvoke(new Action(() =>
                    MessengerUtil.SendEntityUpdated(Messenger.Default, "recipes", recipe, ChangeType.Update, ChangeSource.UI, this)));
            }
        }

        /// <summary>
        /// A row activation clears the selection and the current cell, and drops the edit flag,
        /// before handing the row's recipe to ShowRecipe.
        /// </summary>
        private void recipesGridView_RowActivated(object sender, RowEventArgs e)
        {
            Recipe recipe = e.Row.DataContext as Recipe;
            if (recipe != null)
            {
                // Deselect first
                recipesGridView.SelectedItems.Clear();
                if (recipesGridView.CurrentCell != null)
                {
                    recipesGridView.CurrentCell.IsCurrent = false;
                    _inEditMode = false;
                }

                if (ShowRecipe != null)
                {
                    ShowRecipe(this, new ShowRecipeEventArgs(recipe));
                }
            }
        }

        /// <summary>
        /// The recipe comes from the checkbox's Tag. In the "Favorites" category the filters and
        /// sort are reapplied in full; elsewhere only the sort is refreshed, and only when the
        /// first sort column is Favorites.
        /// </summary>
        private void FavoritesCheckBoxClicked(object sender, RoutedEventArgs e)
        {
            var cb = sender as CheckBox;
            if (cb == null)
                return;

            Recipe r = cb.Tag as Recipe;
            if (r != null)
            {
                SaveRecipeAfterEdit(r);

                if (_category.Equals("Favorites"))
                {
                    ResetFiltersAndSort(true, true);
                }
                else
                {
                    UpdateFavoritesSortIfNeeded(r);
                }
            }
        }

        /// <summary>
        /// A change is saved only when the old value is not null and differs from the new one, with
        /// a null new value counting as 0. For example, 3 to 4 saves and re-sorts, while null to 2
        /// does nothing.
        /// </summary>
        private void RadRating_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            var radRating = sender as RadRating;
            if (radRating == null)
                return;

            Recipe recipe = radRating.Tag as Recipe;
            if (recipe != null)
            {
                if ((e.OldValue != null) && (e.OldValue.Value != e.NewValue.GetValueOrDefault()))
                {
                    SaveRecipeAfterEdit(recipe);
                    UpdateRatingSortIfNeeded(recipe);
                }
            }
        }

        /// <summary>
        /// Clicking the star that matches the current rating clears it. With rating 3, the third
        /// star has index 2, which equals 3 - 1, so Rating becomes 0; marking the event handled
        /// keeps the control from setting 3 again. With rating 0 the target index is -1, so no star
        /// clears.
        /// </summary>
        private void rating_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            var radRating = sender as RadRating;
            if (radRating == null)
                return;

            Recipe recipe = radRating.Tag as Recipe;
            if (recipe == null)
                return;

            RadRatingItem ratingClicked = e.Source as RadRatingItem;
            if (ratingClicked != null)
            {
                int indexOfClicked = radRating.Items.IndexOf(ratingClicked);
                int currentRating = (int)radRating.Value.GetValueOrDefault();

                // User has clicked on the rating that matches the current rating, so clear it
                if (indexOfClicked == (currentRating - 1))
                {
                    recipe.Rating = 0;
                    SaveRecipeAfterEdit(recipe);
                    UpdateRatingSortIfNeeded(recipe);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Re-sorts when the base class's sort descriptor is on "Rating", or, in grid mode, when
        /// any column sort descriptor belongs to the column with header "Rating".
        /// </summary>
        private void UpdateRatingSortIfNeeded(Recipe changedRecipe)
        {
            bool reSortGridView = ((_recipeSortDescriptor != null) && (_recipeSortDescriptor.Member == "Rating"));
            if (IsGridView && !reSortGridView)
            {
                // See if the rating column is the sort column
                foreach (ISortDescriptor descriptor in recipesGridView.SortDescriptors)
                {
                    if (descriptor is ColumnSortDescriptor)
                    {
                        string headerName = (descriptor as ColumnSortDescriptor).Column.Header as string;
                        if ((headerName != null) && (headerName.Equals("Rating")))
                        {
                            reSortGridView = true;
                            break;
                        }
                    }
                }
            }

            if (reSortGridView)
            {
                UpdateObjectSortAfterCustomUIChange(changedRecipe);
            }
        }

        /// <summary>
        /// Rebind makes the grid sort again with values that were changed outside its bindings.
        /// </summary>
        private void UpdateObjectSortAfterCustomUIChange(Recipe changedRecipe)
        {
            // Refreshes the sort after an update that manually happened in UI, instead of through binding
            recipesGridView.Rebind();
        }

        /// <summary>
        /// Only the first sort descriptor is checked, and it must be a column sort on the column
        /// with header "Favorites".
        /// </summary>
        private void UpdateFavoritesSortIfNeeded(Recipe changedRecipe)
        {
            ColumnSortDescriptor descriptor = recipesGridView.SortDescriptors.FirstOrDefault() as ColumnSortDescriptor;
            if (descriptor == null)
                return;

            string headerName = descriptor.Column.Header as string;
            if ((descriptor != null) && (headerName.Equals("Favorites")))
            {
                UpdateObjectSortAfterCustomUIChange(changedRecipe);
            }
        }

        /// <summary>
        /// Finds the pressed row or list item by walking up from the original source. A press that
        /// is not on a recipe starts no custom drag. In the grid, a press inside the cell being
        /// edited cancels the drag, so that press stays inside the editor.
        /// </summary>
        private void OnDragInitialize(object sender, DragInitializeEventArgs e)
        {
            Recipe recipe;

            if (IsGridView)
            {
                GridViewRow originalRow = e.OriginalSource as GridViewRow ?? (e.OriginalSource as FrameworkElement).ParentOfType<GridViewRow>();
                if (originalRow == null)
                    return;

                recipe = originalRow.Item as Recipe;
                if (recipe == null)
                {
                    return;
                }

                if (recipesGridView.CurrentCell != null && recipesGridView.CurrentCell.IsInEditMode && _mouseDownOnCurrentCell)
                {
                    e.Cancel = true;
                    return;
                }
            }
            else
            {
                RadListBoxItem originalItem = e.OriginalSource as RadListBoxItem ?? (e.OriginalSource as FrameworkElement).ParentOfType<RadListBoxItem>();
                if (originalItem == null)
                    return;

                recipe = originalItem.DataContext as Recipe;
                if (recipe == null)
                {
                    return;
                }
            }

            // Build the list of objects being dragged, making sure the current one is included
            List<Recipe> selectedRecipes = SelectedItems == null ? new List<Recipe>() : SelectedItems.ToList();
            // For example, with two recipes selected, dragging an unselected third one drags all
            // three.
            if (!selectedRecipes.Contains(recipe))
            {
                selectedRecipes.Add(recipe);
            }

            // The recipes are stored under the key "DraggedData" for drop targets to read; only
            // Move and Scroll effects are allowed.
            var payload = DragDropPayloadManager.GeneratePayload(null);
            payload.SetData("DraggedData", selectedRecipes);

            e.AllowedEffects = DragDropEffects.Move | DragDropEffects.Scroll;
            e.Data = payload;

            DragVisual dragVisual = new DragVisual();
            dragVisual.IsDraggingMultipleItems = selectedRecipes.Count > 1;
            dragVisual.Content = selectedRecipes;
            // The template comes from the grid's resources in both modes, and the visual is told
            // whether it shows one recipe or several.
            dragVisual.ContentTemplate = recipesGridView.Resources["DraggedItemTemplate"] as DataTemplate;
            // The visual is placed 30 units left and 10 up of the press point; a press at (50, 20)
            // gives an offset of (20, 10).
            e.DragVisualOffset = new Point(e.RelativeStartPoint.X - 30, e.RelativeStartPoint.Y - 10);
            e.DragVisual = dragVisual;
            e.Handled = true;
        }

        #endregion

        #region Filtering and sorting

        /// <summary>
        /// The inactive control is Hidden rather than Collapsed. Settings are written only when the
        /// mode differs from the stored one, and RefreshCategoryFilter then reapplies the filters
        /// and sort to the control that is now visible.
        /// </summary>
        private void SetViewMode(ViewMode mode)
        {
            recipesGridView.Visibility = (mode == ViewMode.Grid) ? Visibility.Visible : Visibility.Hidden;
            recipesListBox.Visibility = (mode == ViewMode.List) ? Visibility.Visible : Visibility.Hidden;

            var currentMode = Settings.Default.RecipesViewMode;
            var newMode = mode == ViewMode.Grid ? "Grid" : "List";
            if (currentMode != newMode)
            {
                Settings.Default.RecipesViewMode = newMode;
                Settings.Default.Save();
            }

            viewsButtonText.Text = mode == ViewMode.Grid ? "Grid" : "List";
            viewsButtonIcon.Text = mode == ViewMode.Grid ? "\uF0CE" : "\uF022";

            RefreshCategoryFilter();
        }

        /// <summary>
        /// Created on the first search keystroke and reused afterwards.
        /// </summary>
        private DispatcherTimer _searchTimer;

        /// <summary>
        /// Each keystroke restarts a 300 ms wait, so the base search runs once typing pauses;
        /// keystrokes at 0, 100 and 250 ms lead to one search at about 550 ms.
        /// </summary>
        protected override void SearchBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            Console.WriteLine("Search requested");

            if (_searchTimer == null)
            {
                _searchTimer = new DispatcherTimer()
                {
                    Interval = TimeSpan.FromMilliseconds(300) // debounce period
                };
                _searchTimer.Tick += _searchTimer_Tick;
            }

            if (_searchTimer.IsEnabled)
            {
                _searchTimer.Stop(); // push out the timer if one was already active
            }
            _searchTimer.Start();
        }

        /// <summary>
        /// Stopping the timer makes each pause run the search once; the base handler is called with
        /// null sender and args.
        /// </summary>
        private void _searchTimer_Tick(object sender, EventArgs e)
        {
            _searchTimer.Stop();
            base.SearchBoxTextChanged(null, null);
        }

        /// <summary>
        /// Search changes reapply only the filters; the current sort stays.
        /// </summary>
        protected override void RefreshSearchFilter()
        {
            base.RefreshSearchFilter();
            ResetFiltersAndSort(true, false);
        }

        /// <summary>
        /// The base always receives true, and shouldRefresh only decides whether this view resets
        /// the grid's sort descriptors.
        /// </summary>
        protected override void RefreshSortDescriptor(bool shouldRefresh = true)
        {
            base.RefreshSortDescriptor(true);
            ResetFiltersAndSort(false, shouldRefresh);
        }

        /// <summary>
        /// The old descriptor is captured so the sort is reset only when the base replaced it with
        /// a different instance; equal-looking descriptors that are the same object do not trigger
        /// a re-sort.
        /// </summary>
        protected override void RefreshCategoryFilter()
        {
            var oldDescriptor = _recipeSortDescriptor;
            base.RefreshCategoryFilter();
            ResetFiltersAndSort(true, (oldDescriptor != _recipeSortDescriptor));

            // The sort button is disabled in the "Top Rated" and "Most Recent" categories; the
            // string check keeps non-string categories from matching.
            bool disableSort = (Category is string)
               && (Category.Equals("Top Rated") || Category.Equals("Most Recent"));
            sortButton.IsEnabled = !disableSort;
        }

        /// <summary>
        /// In grid mode, column filters from the headers are cleared and the filter list is rebuilt
        /// in a fixed order: the deleted filter always, then the category and search filters when
        /// present. The sort becomes the base class's descriptor, or none. List mode is left to the
        /// base class.
        /// </summary>
        protected override void ResetFiltersAndSort(bool resetFilters = true, bool resetSort = true)
        {
            if (IsGridView)
            {
                // Applies the filters and the sorting
                if (resetFilters)
                {
                    // Suspending notifications lets all column filters be cleared without
                    // re-filtering once per column.
                    recipesGridView.FilterDescriptors.SuspendNotifications();
                    foreach (Telerik.Windows.Controls.GridViewColumn col in recipesGridView.Columns)
                    {
                        col.ClearFilters();
                    }
                    recipesGridView.FilterDescriptors.ResumeNotifications();
                }

                // DeferRefresh holds the grid's re-filtering and re-sorting until the block is
                // disposed, so both run once.
                using (recipesGridView.DeferRefresh())
                {
                    if (resetFilters)
                    {
                        recipesGridView.FilterDescriptors.Clear();
                        recipesGridView.FilterDescriptors.Add(_deletedFilterDescriptor);

                        if (_categoryFilterDescriptor != null)
                        {
                            recipesGridView.FilterDescriptors.Add(_categoryFilterDescriptor);
                        }
                        if (_searchFilterDescriptor != null)
                        {
                            recipesGridView.FilterDescriptors.Add(_searchFilterDescriptor);
                        }
                    }

                    if (resetSort)
                    {
                        recipesGridView.SortDescriptors.Clear();
                        if (_recipeSortDescriptor != null)
                        {
                            recipesGridView.SortDescriptors.Add(_recipeSortDescriptor);
                        }
                    }
                }

                // Called after the deferred refresh has ended, so Items already holds the newly
                // filtered rows.
                UpdateCount();
            }
            else
            {
                base.ResetFiltersAndSort(resetFilters, resetSort);
            }
        }

        /// <summary>
        /// Counts the rows left after filtering in the visible mode. For example, 1 gives "1
        /// recipe", and 0 gives "0 recipes" and shows the empty label.
        /// </summary>
        protected override void UpdateCount()
        {
            var count = IsGridView ? recipesGridView.Items.Count : recipeCollectionView.Count;

            countLabel.Text = string.Format("{0} {1}", count, count == 1 ? "recipe" : "recipes");
            emptyLabel.Visibility = count > 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Sorting is cancelled when the grid is not bound to recipes, which includes an
        /// ItemsSource of null. Header clicks cycle None, Ascending, Descending and back to None.
        /// </summary>
        private void recipesGridView_Sorting(object sender, GridViewSortingEventArgs e)
        {
            if (!(e.DataControl.ItemsSource is IEnumerable<Recipe>))
            {
                e.Cancel = true;
                return;
            }

            if (e.OldSortingState == Telerik.Windows.Controls.SortingState.None)
            {
                e.NewSortingState = Telerik.Windows.Controls.SortingState.Ascending;
            }
            else if (e.OldSortingState == Telerik.Windows.Controls.SortingState.Ascending)
            {
                e.NewSortingState = Telerik.Windows.Controls.SortingState.Descending;
            }
            else
            {
                e.NewSortingState = Telerik.Windows.Controls.SortingState.None;
            }

            // Using a custom sort expression on the recipe collection because the binding doesn't parse time strings properly
            if (e.Column == prepTimeColumn ||
                e.Column == cookTimeColumn ||
                e.Column == difficultyColumn ||
                e.Column == servingsColumn)
            {
                // The built-in sort is cancelled and the descriptors are replaced by hand;
                // clearing them also drops any sort set earlier, including the base class's
                // descriptor. A None state leaves the grid unsorted.
                e.Cancel = true;
                using (recipesGridView.DeferRefresh())
                {
                    recipesGridView.SortDescriptors.Clear();
                    if (e.NewSortingState != Telerik.Windows.Controls.SortingState.None)
                    {
                        ListSortDirection direction = (e.NewSortingState == Telerik.Windows.Controls.SortingState.Ascending) ? ListSortDirection.Ascending : ListSortDirection.Descending;
                        if (e.Column == prepTimeColumn)
                        {
                            recipesGridView.SortDescriptors.Add(GetPrepSortDescriptor(direction));
                        }
                        else if (e.Column == cookTimeColumn)
                        {
                            recipesGridView.SortDescriptors.Add(GetCookSortDescriptor(direction));
                        }
                        else if (e.Column == difficultyColumn)
                        {
                            recipesGridView.SortDescriptors.Add(GetDifficultySortDescriptor(direction));
                        }
                        else if (e.Column == servingsColumn)
                        {
                            recipesGridView.SortDescriptors.Add(GetServingsSortDescriptor(direction));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each descriptor is created on first use and reused; only its direction changes between
        /// header clicks.
        /// </summary>
        private SortDescriptor<Recipe, double> _cookTimeSortDescriptor;
        private SortDescriptor<Recipe, double> _prepTimeSortDescriptor;
        private SortDescriptor<Recipe, uint> _difficultySortDescriptor;
        private SortDescriptor<Recipe, double> _servingsSortDescriptor;

        /// <summary>
        /// Sorts by the number of minutes StringUtil parses from the prep time text, so times
        /// compare as numbers rather than as strings. The cook time, servings and difficulty
        /// getters below follow the same pattern with their own parsers.
        /// </summary>
        private SortDescriptor<Recipe, double> GetPrepSortDescriptor(ListSortDirection sortDirection)
        {
            if (_prepTimeSortDescriptor == null)
            {
                _prepTimeSortDescriptor = new SortDescriptor<Recipe, double>
                {
                    SortingExpression = r => StringUtil.MinutesFromTimeString(r.PrepTime)
                };
            }
            _prepTimeSortDescriptor.SortDirection = sortDirection;
            return _prepTimeSortDescriptor;
        }

        private SortDescriptor<Recipe, double> GetCookSortDescriptor(ListSortDirection sortDirection)
        {
            if (_cookTimeSortDescriptor == null)
            {
                _cookTimeSortDescriptor = new SortDescriptor<Recipe, double>
                {
                    SortingExpression = r => StringUtil.MinutesFromTimeString(r.CookTime)
                };
            }
            _cookTimeSortDescriptor.SortDirection = sortDirection;
            return _cookTimeSortDescriptor;
        }

        private SortDescriptor<Recipe, double> GetServingsSortDescriptor(ListSortDirection sortDirection)
        {
            if (_servingsSortDescriptor == null)
            {
                _servingsSortDescriptor = new SortDescriptor<Recipe, double>
                {
                    SortingExpression = r => StringUtil.ServingsFromString(r.Servings)
                };
            }
            _servingsSortDescriptor.SortDirection = sortDirection;
            return _servingsSortDescriptor;
        }

        private SortDescriptor<Recipe, uint> GetDifficultySortDescriptor(ListSortDirection sortDirection)
        {
            if (_difficultySortDescriptor == null)
            {
                _difficultySortDescriptor = new SortDescriptor<Recipe, uint>
                {
                    SortingExpression = r => StringUtil.DifficultyUintFromString(r.Difficulty)
                };
            }
            _difficultySortDescriptor.SortDirection = sortDirection;
            return _difficultySortDescriptor;
        }

        /// <summary>
        /// Right-button presses are ignored so that opening the context menu neither commits edits
        /// nor changes the selection.
        /// </summary>
        private void recipesGridView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed)
                return;

            // When the press lands directly on a Grid element, a cell being edited is committed;
            // if none is being edited, the selection is cleared instead.
            if (e.OriginalSource is Grid)
            {
                if (recipesGridView.CurrentCell != null && recipesGridView.CurrentCell.IsInEditMode)
                {
                    recipesGridView.CurrentCell.CommitEdit();
                }
                else
                {
                    recipesGridView.SelectedItems.Clear();
                }
            }
            else
            {
                // For presses inside a cell, the flag records whether the cell is both editable
                // for its recipe and already current; this makes a second click on the current
                // cell start editing.
                var cell = e.OriginalSource as GridViewCell ?? (e.OriginalSource as FrameworkElement).ParentOfType<GridViewCell>();
                if (cell != null)
                {
                    var canEdit = cell.DataColumn.CanEdit(cell.DataContext);
                    _mouseDownOnCurrentCell = canEdit && cell.IsCurrent;
                }
            }
        }

        /// <summary>
        /// Editing starts on release only when the press was on the current editable cell and no
        /// drag began; the flag is cleared on every left-button release.
        /// </summary>
        private void recipesGridView_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed)
                return;

            if (_mouseDownOnCurrentCell && !DragDropManager.IsDragInProgress)
            {
                if (recipesGridView.CurrentCell != null)
                {
                    recipesGridView.CurrentCell.IsInEditMode = true;
                }
            }
            _mouseDownOnCurrentCell = false;
        }

        /// <summary>
        /// Goes through RefreshData, so the refresh is deferred while an edit or drag is under way.
        /// </summary>
        public void ShowPlaceholderChanged(SettingChangedMessage m)
        {
            // Forces a data refresh
            RefreshData();
        }

        #endregion
    }
}
