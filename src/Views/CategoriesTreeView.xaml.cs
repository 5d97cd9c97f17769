/*
 * Shows recipe categories in a Telerik RadTreeView and lets the user pick, create, rename, delete
 * and reorder them, and drop recipes onto them. RefreshData builds the tree from fixed
 * pseudo-categories followed by the root categories read from Context, ordered by name or by
 * OrderFlag depending on the AlphabetizeCategories setting. Each change made here writes through
 * Context.SaveChanges and then broadcasts an EntityUpdatedMessage under the "categories" token. In
 * choose-categories mode the items get checkboxes, and the check handlers keep
 * SelectedRecipeCategories in step with what is ticked. Rebuilds go through QueueRefresh, which
 * sets _needsRefresh instead while a rename or drag is under way; the edit, drag-completed and
 * drop handlers then run the deferred rebuild. Control_Loaded attaches every handler and message
 * registration, and Control_Unloaded detaches them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Paprika.Base;
using Paprika.Data;
using Paprika.Exporters;
using Paprika.Misc;
using Paprika.Properties;
using Paprika.Utils;
using Paprika.ViewModel;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;
using Telerik.Windows.DragDrop.Commands;
using DragEventArgs = Telerik.Windows.DragDrop.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;

namespace Paprika.Views {
	/// <summary>
	/// Interaction logic for CategoriesTreeView.xaml
	/// </summary>
	public partial class CategoriesTreeView : BaseUserControl {
		/// <summary>
		/// Names of the pseudo-categories that have no entity, rebuilt on each RefreshData; their
		/// count is also the number of leading root items without a Category, which the OrderFlag
		/// numbering and CreateNewCategory skip.
		/// </summary>
		private List<string> _predefinedCategories;

		/// <summary>
		/// Raised with null event args after a drop has added a category to the dragged recipes,
		/// before the change is saved.
		/// </summary>
		public event EventHandler RecipesDropCompleted;
		/// <summary>
		/// Container clicked last; a second click on the same container starts a rename, and
		/// treeView_PreviewMouseDown commits the edit through it.
		/// </summary>
		private RadTreeViewItem _lastContainer;
		/// <summary>
		/// Set by CreateNewCategory; treeView_ItemPrepared starts editing this item once its
		/// container is realized, then clears it.
		/// </summary>
		private CategoryTreeItemViewModel _editingItem;
		/// <summary>
		/// Selection kept across rebuilds; RefreshData looks up its counterpart in the new items
		/// with FindCategoryVm.
		/// </summary>
		private CategoryTreeItemViewModel _savedSelectedItem;
		private ObservableCollection<CategoryTreeItemViewModel> _categories;
		private bool _chooseCategoriesMode;
		/// <summary>
		/// In choose mode this list is shared by reference with every root item and changed by the
		/// check handlers, so it must be non-null there.
		/// </summary>
		public List<RecipeCategory> SelectedRecipeCategories { get; set; }

		/// <summary>
		/// Root level of the tree: pseudo-categories first, then real categories; RefreshData
		/// replaces the whole collection.
		/// </summary>
		public ObservableCollection<CategoryTreeItemViewModel> Categories {
			get { return _categories; }
			set {
				Set(ref _categories, value);
			}
		}

		/// <summary>
		/// Control_Loaded reads the mode to decide whether to add the recipe drop handler and the
		/// Export menu, so it has to be set before the control loads. Checkboxes appear only in
		/// choose mode, and tri-state is off so a parent's check doesn't follow its children.
		/// </summary>
		public bool ChooseCategoriesMode {
			get { return _chooseCategoriesMode; }
			set {
				_chooseCategoriesMode = value;
				treeView.IsDragDropEnabled = true;
				treeView.IsEditable = true;
				treeView.IsOptionElementsEnabled = _chooseCategoriesMode;
				treeView.IsTriStateMode = false;
			}
		}

		public CategoriesTreeView() {
			InitializeComponent();
			// Bindings in the XAML resolve against this control's own properties.
			this.DataContext = this;
		}

		/// <summary>
		/// Registers tree, drag-drop and messenger handlers, then fills the tree; dropping recipes
		/// is wired only outside choose mode.
		/// </summary>
		protected override void Control_Loaded(object sender, RoutedEventArgs e) {
			treeView.Edited += treeView_Edited;
			treeView.ItemClick += treeView_ItemClick;
			treeView.ItemPrepared += treeView_ItemPrepared;
			treeView.SelectionChanged += treeView_SelectionChanged;
			treeView.Checked += treeView_Checked;
			treeView.Unchecked += treeView_Unchecked;
			treeView.PreviewUnchecked += treeView_PreviewUnchecked;
			treeView.PreviewMouseDown += treeView_PreviewMouseDown;
			DragDropManager.AddDragDropCompletedHandler(treeView, OnDragDropCompleted, true);
			DragDropManager.AddDragOverHandler(treeView, OnDragOver, true);
			DragDropManager.AddDragInitializeHandler(treeView, OnDragInitialize, true);
			DragDropManager.AddDragLeaveHandler(treeView, OnDragLeave, true);

			if (!_chooseCategoriesMode) {
				DragDropManager.AddDropHandler(treeView, OnDropRecipes, true);
			}
			PopulateContextMenu();

			// Changes from this view's own UI already edit the tree in place, so only a sync, an
			// import, or any change while hidden needs a rebuild.
			Messenger.Default.Register<EntityUpdatedMessage>(this, "categories", m => {
				if (m.Source == ChangeSource.Sync || m.Source == ChangeSource.Import || !this.IsVisible) {
					QueueRefresh();
				}
			});

			// Switching between alphabetical and manual order reorders every level, so the tree is
			// rebuilt.
			Messenger.Default.Register<SettingChangedMessage>(this, "AlphabetizeCategories", m => {
				QueueRefresh();
			});

			QueueRefresh();
		}

		/// <summary>
		/// Takes back what Control_Loaded adds, so the next Loaded adds each once.
		/// </summary>
		protected override void Control_Unloaded(object sender, RoutedEventArgs e) {
			treeView.Edited -= treeView_Edited;
			treeView.ItemClick -= treeView_ItemClick;
			treeView.ItemPrepared -= treeView_ItemPrepared;
			treeView.SelectionChanged -= treeView_SelectionChanged;
			treeView.Checked -= treeView_Checked;
			treeView.Unchecked -= treeView_Unchecked;
			treeView.PreviewUnchecked -= treeView_PreviewUnchecked;
			treeView.PreviewMouseDown -= treeView_PreviewMouseDown;
			DragDropManager.RemoveDragDropCompletedHandler(treeView, OnDragDropCompleted);
			DragDropManager.RemoveDragOverHandler(treeView, OnDragOver);
			DragDropManager.RemoveDragInitializeHandler(treeView, OnDragInitialize);
			DragDropManager.RemoveDragLeaveHandler(treeView, OnDragLeave);
			DragDropManager.RemoveDropHandler(treeView, OnDropRecipes);
			Messenger.Default.Unregister<EntityUpdatedMessage>(this, "categories");
			Messenger.Default.Unregister<SettingChangedMessage>(this, "AlphabetizeCategories");
		}

		public override void ViewWillAppear() {
			base.ViewWillAppear();
		}

		public override void ViewWillDisappear() {
			base.ViewWillDisappear();
		}

		protected override void QueueRefresh() {
			// Rebuilding replaces every item container, so it is put off while a rename or drag is
			// under way; treeView_Edited runs the deferred refresh once the edit ends,
			// OnDragDropCompleted once a drag from this tree ends, and OnDropRecipes once recipes
			// are dropped on it.
			if (IsVisible && !treeView.IsEditing && !DragDropManager.IsDragInProgress) {
				RefreshData();
			} else {
				_needsRefresh = true;
			}
		}

		private void treeView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
			// Only saved ifDragDrop isn't in progress because the first step of a move operation is to mark an item as
			// not selected so it doesn't get scrolled out of view
			if (!DragDropManager.IsDragInProgress) {
				_savedSelectedItem = treeView.SelectedItem as CategoryTreeItemViewModel;
			}
		}

		/// <summary>
		/// Builds a fresh item collection each time. Only root categories are queried here, and
		/// those with a null or "deleted" status are left out. Names are compared with the
		/// invariant culture, ignoring case and diacritics.
		/// </summary>
		protected override async void RefreshData() {
			ObservableCollection<CategoryTreeItemViewModel> catVms = new ObservableCollection<CategoryTreeItemViewModel>();

			// In choose mode "Uncategorized" is the only pseudo-category, so Categories.First() is
			// that item, which the check handlers rely on.
			_predefinedCategories = _chooseCategoriesMode ? new List<string>() {
				"Uncategorized"
			} : new List<string>() {
				"All Recipes",
				"Most Recent",
				"Top Rated",
				"Favorites",
				"Uncategorized"
			};
			foreach (string category in _predefinedCategories) {
				var categoryViewModel = new CategoryTreeItemViewModel(category);
				catVms.Add(categoryViewModel);

				if (_chooseCategoriesMode) {
					categoryViewModel.SelectedCategories = this.SelectedRecipeCategories;
				}
			}

			var cats = Context.RecipeCategories.Where(c => c.Parent == null && c.Status != null && c.Status != "deleted");
			var comparer = Comparer<string>.Create((x, y) => string.Compare(x, y, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace));
			List<RecipeCategory> catsSorted = await cats.ToListAsync();
			if (Settings.Default.AlphabetizeCategories) {
				catsSorted = catsSorted.OrderBy(c => c.Name, comparer).ToList();
			} else {

				// Manual order sorts by OrderFlag with name as tie-break: flags 0 "b", 0 "a", 1
				// "c" come out as a, b, c.
				catsSorted = catsSorted.OrderBy((c) => c.OrderFlag).ThenBy(c => c.Name, comparer).ToList();
			}
			foreach (RecipeCategory category in catsSorted) {
				CategoryTreeItemViewModel categoryViewModel = new CategoryTreeItemViewModel(category);
				if (_chooseCategoriesMode) {
					categoryViewModel.SelectedCategories = this.SelectedRecipeCategories;
				}
				catVms.Add(categoryViewModel);
			}

			Categories = catVms;
			treeView.ItemsSource = Categories;

			if (!_chooseCategoriesMode) {
				// Restores the remembered selection in the new items, falling back to the first
				// root item; the pseudo-category list is never empty, so First() has an item.
				CategoryTreeItemViewModel itemToSelect = FindCategoryVm(_savedSelectedItem, Categories);
				if (itemToSelect == null) itemToSelect = Categories.First();
				itemToSelect.IsSelected = true;

				// Make sure selected item is expanded
				while (itemToSelect.Parent != null) {
					itemToSelect.Parent.IsExpanded = true;
					itemToSelect = itemToSelect.Parent;
				}
			}

			_needsRefresh = false;
		}

		/// <summary>
		/// Depth-first search of categories: pseudo-categories match by Name when both sides lack
		/// an entity, real ones match by Uid, and only real items are searched into; a
		/// pseudo-category never matches a real one. A null input gives null.
		/// </summary>
		private CategoryTreeItemViewModel FindCategoryVm(CategoryTreeItemViewModel categoryViewModel, IEnumerable<CategoryTreeItemViewModel> categories) {
			if (categoryViewModel == null) return null;
			foreach (CategoryTreeItemViewModel vm in categories) {
				if ((vm.Category == null && categoryViewModel.Category == null)) {
					if (categoryViewModel.Name == vm.Name) {
						return vm;
					}
				} else if ((vm.Category != null && categoryViewModel.Category != null)) {
					if (categoryViewModel.Category.Uid == vm.Category.Uid) {
						return vm;
					}
					if (vm.Children.Count > 0) {
						CategoryTreeItemViewModel child = FindCategoryVm(categoryViewModel, vm.Children);
						if (child != null) {
							return child;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Cancels a drag that starts on an item whose IsDragAllowed is false, alongside
		/// treeView_ItemPrepared turning drag off on those containers.
		/// </summary>
		private void OnDragInitialize(object sender, DragInitializeEventArgs args) {
			TreeViewDragDropOptions dragData = DragDropPayloadManager.GetDataFromObject(args.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
			if (dragData != null && dragData.DragSourceItem != null) {
				bool sourceIsRealCategory = (dragData.DragSourceItem.Item as CategoryTreeItemViewModel).IsDragAllowed;
				if (!sourceIsRealCategory) {
					args.Cancel = true;
				}
			}
		}

		/// <summary>
		/// Handles two payloads: a move within the tree (TreeViewDragDropOptions) and a recipe list
		/// under "DraggedData". A move may not land on a pseudo-category; a null target is allowed.
		/// When alphabetizing, a move that keeps the same parent is refused, since sorting would
		/// undo it: dropping Before or After a sibling under A gives target parent A, equal to the
		/// source's parent A, so the action becomes None.
		/// </summary>
		private void OnDragOver(object sender, DragEventArgs e) {
			TreeViewDragDropOptions dragData = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
			if (dragData != null) {
				if (dragData.DragSourceItem != null) {
					CategoryTreeItemViewModel dropTargetItem = dragData.DropTargetItem == null ? null : dragData.DropTargetItem.Item as CategoryTreeItemViewModel;
					CategoryTreeItemViewModel dragSourceItem = dragData.DragSourceItem.Item as CategoryTreeItemViewModel;
					bool dropAllowed = dropTargetItem == null || dropTargetItem.Category != null;
					bool alphabetizeCategories = Settings.Default.AlphabetizeCategories;
					if (dropAllowed && alphabetizeCategories) {
						dropAllowed = (dragData.DropPosition == DropPosition.Inside ? dropTargetItem : dropTargetItem.Parent) != dragSourceItem.Parent;
					}
					if (!dropAllowed) {
						dragData.DropAction = DropAction.None;
						dragData.UpdateDragVisual();
					}
				}
			} else {
				// Recipes may only be dropped over a real category's container, which GetCategory
				// also highlights; an empty or absent list is refused.
				List<Recipe> draggedRecipes = DragDropPayloadManager.GetDataFromObject(e.Data, "DraggedData") as List<Recipe>;
				if (draggedRecipes != null) {
					if (draggedRecipes.Count > 0) {
						if (GetCategory(e) == null) {
							e.Effects = DragDropEffects.None;
						} else {
							e.Effects = DragDropEffects.Move | DragDropEffects.Scroll;
						}
					} else {
						e.Effects = DragDropEffects.None;
					}
				} else {
					e.Effects = DragDropEffects.None;
				}
			}

			e.Handled = true;
		}

		private void OnDragLeave(object sender, DragEventArgs args) {
			// Called only to clear the drag-over highlight on the container being left; the
			// returned category is not needed.
			GetCategory(args, false);
		}

		/// <summary>
		/// Walks up from the event source to the enclosing tree item. For a real category it sets
		/// IsDragOver to highlight and returns the entity; pseudo-categories and points outside any
		/// item return null and leave the highlight unchanged.
		/// </summary>
		private RecipeCategory GetCategory(RadRoutedEventArgs args, bool highlight = true) {
			RadTreeViewItem container = (args.OriginalSource as FrameworkElement).ParentOfType<RadTreeViewItem>();
			if (container != null) {
				CategoryTreeItemViewModel categoryVM = container.DataContext as CategoryTreeItemViewModel;
				if (categoryVM != null && categoryVM.Category != null) {
					container.IsDragOver = highlight;
					return categoryVM.Category;
				}
			}
			return null;
		}

		/// <summary>
		/// After a move inside the tree, sets the new parent (the target for Inside, else the
		/// target's parent) and renumbers the whole level in its current order.
		/// </summary>
		private void OnDragDropCompleted(object sender, DragDropCompletedEventArgs e) {
			TreeViewDragDropOptions dragData = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;

			if (dragData != null && dragData.DropAction == DropAction.Move) {
				CategoryTreeItemViewModel dragSourceItem = dragData.DragSourceItem.Item as CategoryTreeItemViewModel;
				CategoryTreeItemViewModel dropTargetItem = dragData.DropTargetItem == null ? null : dragData.DropTargetItem.Item as CategoryTreeItemViewModel;
				dragSourceItem.Parent = dragData.DropPosition == DropPosition.Inside ? dropTargetItem : dropTargetItem.Parent;

				ObservableCollection<CategoryTreeItemViewModel> level = dragSourceItem.Parent == null ? Categories : dragSourceItem.Parent.Children;
				int cur = 0;
				// At the root the leading pseudo-categories are skipped by subtracting their count
				// and clamping at 0: with 5 of them, root items at indexes 5, 6, 7 get OrderFlag
				// 0, 1, 2.
				int baseOffset = dragSourceItem.Parent == null ? _predefinedCategories.Count : 0;
				foreach (CategoryTreeItemViewModel categoryViewModel in level) {
					categoryViewModel.OrderFlag = Math.Max(0, cur - baseOffset);
					cur++;
				}

				Context.SaveChanges();
				MessengerUtil.SendEntityUpdated(Messenger.Default, "categories", ChangeSource.UI);

				// Alphabetical order ignores the drop position, so the moved item is remembered
				// and the tree is rebuilt to sort it into place.
				if (Settings.Default.AlphabetizeCategories) {
					_savedSelectedItem = dragSourceItem;
					_needsRefresh = true;
				}
			}
			// Also runs a refresh that QueueRefresh put off while the drag was under way.
			if (_needsRefresh) {
				RefreshData();
			}
			e.Handled = true;
		}

		/// <summary>
		/// Adds the category under the pointer to each dragged recipe that lacks it, marking only
		/// those modified, so dropping twice adds nothing. Nothing is saved if the pointer is not
		/// over a real category.
		/// </summary>
		private void OnDropRecipes(object sender, DragEventArgs e) {
			List<Recipe> draggedRecipes = DragDropPayloadManager.GetDataFromObject(e.Data, "DraggedData") as List<Recipe>;
			if (draggedRecipes != null && draggedRecipes.Count > 0) {
				var droppedCategory = GetCategory(e, false);
				if (droppedCategory != null) {
					// Iterates over a copy of the list.
					foreach (Recipe recipe in draggedRecipes.ToList()) {
						if (!recipe.Categories.Contains(droppedCategory)) {
							recipe.Categories.Add(droppedCategory);
							recipe.MarkModifiedAndCalculateHash();
						}
					}
					if (RecipesDropCompleted != null) {
						RecipesDropCompleted(this, null);
					}
					Context.SaveChanges();
					MessengerUtil.SendEntityUpdated(Messenger.Default, "categories", ChangeSource.UI);
				}
				// A drop of recipes ends their drag too, so a refresh put off during it runs here.
				if (_needsRefresh) {
					RefreshData();
				}
			} else {
				e.Effects = DragDropEffects.None;
			}
		}

		/// <summary>
		/// Deletes the category but keeps its subcategories by moving them to the root. In manual
		/// order they get OrderFlags after the last live root item: if that item has 4, two
		/// subcategories get 5 and 6.
		/// </summary>
		private void DeleteCategoryAndUnparentSubcategories(CategoryTreeItemViewModel item) {
			bool alphabetizeCategories = Settings.Default.AlphabetizeCategories;
			int nextOrderFlag = 0;
			if (!alphabetizeCategories) {
				var prevLevel = Categories.Where(c => c.Category != null && c.Category.Status != "deleted").ToList();
				nextOrderFlag = prevLevel.Count > 0 ? prevLevel.Last().Category.OrderFlag + 1 : 0;
			}

			foreach (RecipeCategory category in item.Category.Subcategories.ToList()) {
				category.Parent = null;
				category.Status = "modified";
				if (!alphabetizeCategories) {
					category.OrderFlag = nextOrderFlag++;
				}
			}

			// Detaches the item from the parent's children, or from the root when it has no
			// parent.
			if (item.Parent != null) {
				item.Parent.Children.Remove(item);
				item.Parent = null;
			} else {
				Categories.Remove(item);
			}

			item.Category.DeleteObject();

			Context.SaveChanges();

			MessengerUtil.SendEntityUpdated(Messenger.Default, "categories", ChangeSource.UI);
		}

		/// <summary>
		/// Pseudo-categories have no entity and can't be deleted.
		/// </summary>
		public bool CanDeleteCategory() {
			CategoryTreeItemViewModel selectedItem = treeView.SelectedItem as CategoryTreeItemViewModel;
			return selectedItem != null && selectedItem.Category != null;
		}

		/// <summary>
		/// Creates "New Category" under the selected real category, or at the root when nothing or
		/// a pseudo-category is selected. Its OrderFlag is one past the last item on that level, or
		/// 0 when the level has no real items. After saving, it is selected and marked in
		/// _editingItem so its rename starts once its container is prepared.
		/// </summary>
		public void CreateNewCategory() {
			RecipeCategory cat = Context.RecipeCategories.Create();
			cat.Initialize();
			cat.Name = "New Category";

			var selectedItem = treeView.SelectedItem as CategoryTreeItemViewModel;
			if (selectedItem != null && selectedItem.Category == null) {
				// If one of the predefined categories is selected, add the new category to the root
				selectedItem = null;
			}

			CategoryTreeItemViewModel newVm = new CategoryTreeItemViewModel(cat);
			newVm.Parent = selectedItem;
			if (selectedItem != null) {
				newVm.OrderFlag = selectedItem.Children.Count > 0 ? selectedItem.Children.Last().OrderFlag + 1 : 0;
				InsertVmSorted(newVm, selectedItem.Children);
				selectedItem.IsExpanded = true;
			} else {
				// More root items than pseudo-categories means at least one real root category
				// exists whose OrderFlag can be taken.
				newVm.OrderFlag = Categories.Count > _predefinedCategories.Count ? Categories.Last().OrderFlag + 1 : 0;
				InsertVmSorted(newVm, Categories);
			}

			Context.RecipeCategories.Add(cat);
			Context.SaveChanges();
			MessengerUtil.SendEntityUpdated(Messenger.Default, "categories", ChangeSource.UI);

			newVm.IsSelected = true;
			_editingItem = newVm;
			treeView.BringItemIntoView(newVm);
		}

		/// <summary>
		/// Asks for confirmation first. Promoted subcategories appear at the root only after a
		/// rebuild, so one is queued when there were any; the count is taken before the delete step
		/// changes them.
		/// </summary>
		public void DeleteCategory() {
			CategoryTreeItemViewModel selectedItem = treeView.SelectedItem as CategoryTreeItemViewModel;
			if (selectedItem != null && selectedItem.Category != null && MessageBox.Show(string.Format("Delete {0}?", selectedItem.Name.Trim()), "Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) {
				bool hasSubcategories = selectedItem.Category.Subcategories.Count > 0;
				DeleteCategoryAndUnparentSubcategories(selectedItem);

				if (hasSubcategories) {
					QueueRefresh();
				}
			}
		}

		/// <summary>
		/// Starts a rename only for real categories.
		/// </summary>
		public void RenameCategory() {
			var selectedItem = treeView.SelectedItem as CategoryTreeItemViewModel;
			if (selectedItem != null && selectedItem.Category != null) {
				selectedItem.InEditMode = true;
			}
		}

		public bool CanRenameCategory() {
			var selectedItem = treeView.SelectedItem as CategoryTreeItemViewModel;
			return selectedItem != null && selectedItem.Category != null;
		}

		/// <summary>
		/// Runs the export through the dispatcher, after the current handler has returned;
		/// pseudo-categories can be exported too.
		/// </summary>
		private void ExportToPaprikarecipes() {
			var selectedItem = treeView.SelectedItem as CategoryTreeItemViewModel;
			if (selectedItem != null) {
				this.Dispatcher.BeginInvoke((Action)(() => ExportHelper.ExportCategoryToFile(selectedItem, ExportType.Paprikarecipes)));
			}
		}

		private void ExportToHtml() {
			var selectedItem = treeView.SelectedItem as CategoryTreeItemViewModel;
			if (selectedItem != null) {
				this.Dispatcher.BeginInvoke((Action)(() => ExportHelper.ExportCategoryToFile(selectedItem, ExportType.HTML)));
			}
		}

		/// <summary>
		/// Rebuilds the menu from scratch; Rename and Delete are enabled only for real categories,
		/// and Export appears only outside choose mode.
		/// </summary>
		private void PopulateContextMenu() {
			contextMenu.Items.Clear();

			RadMenuItem itemNew = new RadMenuItem();
			itemNew.Header = "New";
			itemNew.Command = new RelayCommand(() => CreateNewCategory());
			contextMenu.Items.Add(itemNew);

			RadMenuItem itemRename = new RadMenuItem();
			itemRename.Header = "Rename";
			itemRename.Command = new RelayCommand(() => RenameCategory(), () => CanRenameCategory());
			contextMenu.Items.Add(itemRename);

			RadMenuItem itemDelete = new RadMenuItem();
			itemDelete.Header = "Delete";
			itemDelete.Command = new RelayCommand(() => DeleteCategory(), () => CanDeleteCategory());
			contextMenu.Items.Add(itemDelete);

			if (!_chooseCategoriesMode) {
				RadMenuItem itemExport = new RadMenuItem();
				itemExport.Header = "Export";
				contextMenu.Items.Add(itemExport);

				RadMenuItem itemExportHtml = new RadMenuItem();
				itemExportHtml.Header = "HTML";
				itemExportHtml.Command = new RelayCommand(() => ExportToHtml());
				itemExport.Items.Add(itemExportHtml);

				RadMenuItem itemExportPaprikarecipes = new RadMenuItem();
				itemExportPaprikarecipes.Header = ".paprikarecipes";
				itemExportPaprikarecipes.Command = new RelayCommand(() => ExportToPaprikarecipes());
				itemExport.Items.Add(itemExportPaprikarecipes);
			}
		}

		/// <summary>
		/// Selects the item under the pointer so menu commands act on it; opening over empty space
		/// clears the selection, which disables Rename and Delete.
		/// </summary>
		private void RadContextMenu_Opened(object sender, RoutedEventArgs e) {
			var clicked = (sender as RadContextMenu).GetClickedElement<RadTreeViewItem>();
			if (clicked == null) {
				treeView.SelectedItem = null;
				return;
			}

			var selectedItem = clicked.Item as CategoryTreeItemViewModel;
			treeView.SelectedItem = selectedItem;
		}

		/// <summary>
		/// Runs as each container is realized: turns off drag for pseudo-categories, starts the
		/// pending rename of a newly created item, and sets the icons.
		/// </summary>
		private void treeView_ItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e) {
			RadTreeViewItem container = e.PreparedItem;
			CategoryTreeItemViewModel categoryVm = container.Item as CategoryTreeItemViewModel;
			if (categoryVm == null) {
				return;
			}

			if (!categoryVm.IsDragAllowed) {
				// Disable drag and drop for predefined categories
				DragDropManager.SetAllowCapturedDrag(e.PreparedItem, false);
				DragDropManager.SetAllowDrag(e.PreparedItem, false);
			}

			if (_editingItem != null && categoryVm == _editingItem) {
				// Edit categories immediately after a new one is created
				e.PreparedItem.BeginEdit();
				_editingItem = null;
			}

			// Icons are chosen by display name, so a real category named like a pseudo-category
			// gets its icon. The selected state uses a white-tinted copy.
			string imageName = null;
			if (categoryVm.Name == "All Recipes") {
				imageName = "home.png";
			} else if (categoryVm.Name == "Most Recent") {
				imageName = "clock.png";
			} else if (categoryVm.Name == "Top Rated") {
				imageName = "star.png";
			} else if (categoryVm.Name == "Favorites") {
				imageName = "heart.png";
			} else if (categoryVm.Name == "Uncategorized") {
				imageName = "crate.png";
			} else {
				imageName = "folder.png";
			}

			if (imageName != null) {
				var image = BitmapUtil.CreateFromResource("/Resources/Images/Icons/" + imageName);
				var whiteImage = BitmapUtil.ColorImage(image, System.Windows.Media.Colors.White);
				container.DefaultImageSrc = image;
				container.SelectedImageSrc = whiteImage;
			}
		}

		/// <summary>
		/// After a rename, the entity is checked for changes; it is saved and re-sorted into its
		/// level only if something changed. Any refresh put off during the edit runs last.
		/// </summary>
		private void treeView_Edited(object sender, RadTreeViewItemEditedEventArgs e) {
			CategoryTreeItemViewModel category = e.NewValue as CategoryTreeItemViewModel;
			if (category != null && category.Category != null) {
				Context.CheckRefreshEntityForUpdate(category.Category);
				if (Context.EntityHasBeenModified(category.Category)) {
					Context.SaveChanges();
					MessengerUtil.SendEntityUpdated(Messenger.Default, "categories", ChangeSource.UI);

					// Sort by name if alphabetize is set
					InsertVmSorted(category, category.Parent != null ? category.Parent.Children : Categories);
				}
			}

			if (_needsRefresh) {
				RefreshData();
			}
		}

		/// <summary>
		/// Moves vm to its sorted place in level. The binary search covers only real items, which
		/// must already be in the same order, and the result is shifted past the leading
		/// pseudo-categories.
		/// </summary>
		private void InsertVmSorted(CategoryTreeItemViewModel vm, ObservableCollection<CategoryTreeItemViewModel> level) {
			if (level.Contains(vm)) {
				level.Remove(vm);
			}

			Comparer<CategoryTreeItemViewModel> comparer;
			if (Settings.Default.AlphabetizeCategories) {
				comparer = Comparer<CategoryTreeItemViewModel>.Create((x, y) => string.Compare(x.Name, y.Name, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace));
			} else {
				// Manual order: OrderFlag, then name with the default string comparison.
				comparer = Comparer<CategoryTreeItemViewModel>.Create((x, y) => {
					int ret = x.OrderFlag.CompareTo(y.OrderFlag);
					if (ret == 0) {
						ret = x.Name.CompareTo(y.Name);
					}
					return ret;
				});
			}
			int i = level.Where(v => v.Category != null).ToList().BinarySearch(vm, comparer);
			// A negative result is the complement of the insertion point: with 5 pseudo-categories
			// and real flags 0, 1, 3, a new flag 2 gives ~2, so index 2, inserted at 7.
			int insertIndex = i >= 0 ? i : ~i;
			// Inserting after built-in categories
			int offset = level.Count(v => v.Category == null);
			level.Insert(insertIndex + offset, vm);
		}

		// RadTreeView's single click to edit doesn't seem to work, so do that anyway in _lastContainer != null
		private void treeView_ItemClick(object sender, RadRoutedEventArgs e) {
			RadTreeViewItem container = e.OriginalSource as RadTreeViewItem;
			if (container == null) {
				return;
			}
			if (_lastContainer != null && _lastContainer.Equals(container)) {
				if ((container.Item as CategoryTreeItemViewModel).Category != null) {
					// Prevent editing builtin categories
					container.IsInEditMode = true;
				}
			}
			_lastContainer = container;
		}

		/// <summary>
		/// Choose mode: ticking "Uncategorized" clears the selection and unchecks every other root
		/// item; ticking a real category adds it once and unticks the first root item, which is
		/// "Uncategorized".
		/// </summary>
		private void treeView_Checked(object sender, RadRoutedEventArgs e) {
			RadTreeViewItem container = e.OriginalSource as RadTreeViewItem;
			if (container == null) return;
			if (!(container.Item is CategoryTreeItemViewModel)) return;

			CategoryTreeItemViewModel categoryVm = container.Item as CategoryTreeItemViewModel;

			// Checking "Uncategorized" unchecks all other categories
			if (categoryVm.Category == null) {
				// Clear the selected categories
				this.SelectedRecipeCategories.Clear();

				foreach (CategoryTreeItemViewModel vm in this.Categories) {
					if (vm != categoryVm) {
						vm.UncheckAll();
					}
				}
			} else {
				// Checking a real category unchecks "Uncategorized"
				if (!this.SelectedRecipeCategories.Contains(categoryVm.Category)) {
					this.SelectedRecipeCategories.Add(categoryVm.Category);
					categoryVm.IsChecked = true;
				}
				Categories.First().IsChecked = false;
			}
		}

		/// <summary>
		/// Removes an unticked real category; when none remain, "Uncategorized" is ticked again so
		/// something is always checked.
		/// </summary>
		private void treeView_Unchecked(object sender, RadRoutedEventArgs e) {
			RadTreeViewItem container = e.OriginalSource as RadTreeViewItem;
			if (container == null) return;
			CategoryTreeItemViewModel categoryVm = container.Item as CategoryTreeItemViewModel;
			if (categoryVm == null) return;

			var uncategorized = Categories.First();
			if (categoryVm.Category != null && this.SelectedRecipeCategories.Contains(categoryVm.Category)) {
				this.SelectedRecipeCategories.Remove(categoryVm.Category);
				categoryVm.IsChecked = false;
			}

			// Check "Uncategorized" if nothing else is selected
			if (categoryVm != uncategorized && this.SelectedRecipeCategories.Count == 0) {
				uncategorized.IsChecked = true;
			}
		}

		private void treeView_PreviewUnchecked(object sender, RadRoutedEventArgs e) {
			RadTreeViewItem container = e.OriginalSource as RadTreeViewItem;
			if (container == null) return;
			CategoryTreeItemViewModel categoryVm = container.Item as CategoryTreeItemViewModel;
			if (categoryVm == null) return;

			if (categoryVm.Category == null && this.SelectedRecipeCategories.Count == 0) {
				// Prevent unchecking "Uncategorized" if no other categories are selected
				e.Handled = true;
			}
		}

		/// <summary>
		/// A click outside any item while the selected item is being renamed commits the edit
		/// through the last clicked container and consumes the click.
		/// </summary>
		private void treeView_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
			FrameworkElement element = e.OriginalSource as FrameworkElement;
			RadTreeViewItem container = element is RadTreeViewItem ? element as RadTreeViewItem : element.ParentOfType<RadTreeViewItem>();
			var selectedItem = treeView.SelectedItem as CategoryTreeItemViewModel;
			if (container == null && selectedItem != null && selectedItem.InEditMode && _lastContainer != null) {
				_lastContainer.CommitEdit();
				_lastContainer = null;
				e.Handled = true;
			}
		}
	}
}
