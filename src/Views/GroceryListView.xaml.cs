/*
 * Shows the grocery list as a grouped, editable grid of consolidated rows, where each row stands
 * for one or more stored grocery items. RefreshData fetches the rows from GroceryListManager using
 * the current filter and SelectedRecipe, which the radio buttons and the tree view set. Each row
 * change made here (checkbox, purchased toggle, aisle change, delete or row edit) writes the
 * stored items, saves the context and sends a "groceries" EntityUpdatedMessage. This view and the
 * tree view both listen for that message and queue a refresh. Grouping is by aisle or by recipe
 * title, depending on a setting, and is rebuilt when that setting changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Paprika.Base;
using Paprika.Commands;
using Paprika.Data;
using Paprika.Ingredients;
using Paprika.Misc;
using Paprika.Popups;
using Paprika.Properties;
using Paprika.Utils;
using Paprika.Windows.Utils;
using MenuItem = Telerik.Windows.Controls.RadMenuItem;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Paprika.Views {
	/// <summary>
	/// Interaction logic for GroceryListView.xaml
	/// </summary>
	public partial class GroceryListView : BaseUserControl {

		/// <summary>
		/// The list last fetched and bound to the grid. Email and print reuse it, so they output
		/// exactly the rows in the current filter and recipe scope.
		/// </summary>
		List<ConsolidatedItem> _items;

		GroceryListManager _groceryListManager;
		/// <summary>
		/// Exposed so the tree view can delete a recipe's items through the same manager that
		/// fetches this list.
		/// </summary>
		public GroceryListManager GroceryListManager {
			get { return _groceryListManager; }
		}

		GroceryListFilterType _filterType;
		/// <summary>
		/// Setting this, or SelectedRecipe, only stores the value and queues a refresh; RefreshData
		/// later fetches using both values together.
		/// </summary>
		public GroceryListFilterType FilterType {
			get { return _filterType; }
			set {
				_filterType = value;
				QueueRefresh();
			}
		}

		string _selectedRecipe;
		public string SelectedRecipe {
			get { return _selectedRecipe; }
			set {
				_selectedRecipe = value;
				QueueRefresh();
			}
		}

		#region Initialization

		public GroceryListView() {
			InitializeComponent();

			_groceryListManager = new GroceryListManager();
			_filterType = GroceryListFilterType.All;
			_selectedRecipe = GroceryListItem.EntireGroceryList;
		}

		#endregion

		#region Control Lifecycle

		protected override void Control_Loaded(object sender, RoutedEventArgs e) {
			SetupContextMenu();
			SetupGroupDescriptors();

			gridView.KeyboardCommandProvider = new GridKeyboardCommandProvider(gridView);

			GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<EntityUpdatedMessage>(this, "groceries", m => {
				QueueRefresh();
			} );

			// Both settings share one handler, which refetches the list and rebuilds the grouping
			// from the aisles setting.
			GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<SettingChangedMessage>(this, "GroceryListAisles", GroceryListSettingChanged);
			GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<SettingChangedMessage>(this, "GroceryListConsolidation", GroceryListSettingChanged);

			QueueRefresh();
		}

		protected override void Control_Unloaded(object sender, RoutedEventArgs e) { }

		public override void ViewWillAppear() {
			base.ViewWillAppear();
		}

		public override void ViewWillDisappear() {
			base.ViewWillDisappear();
		}


        #endregion

        #region Toolbar

        private void AddClicked(object sender, RoutedEventArgs e) {

			// Checking the All button raises FilterChanged, which sets FilterType to All and
			// queues a refresh, so the insert starts in the unfiltered list.
			if (_filterType != GroceryListFilterType.All) {
				allItemsRadioButton.IsChecked = true;
			}

			// The grid then calls AddingNewDataItem for the placeholder row, and RowEditEnded when
			// the insert is committed or cancelled.
			gridView.BeginInsert();
		}

        private void EmailClicked(object sender, RoutedEventArgs e) {

			string html = PaprikaHtml.HtmlForGroceryList(_items, true);

			EmailDialog dialog = new Paprika.Popups.EmailDialog();
			dialog.Subject = "Grocery List";
			dialog.Html = html;
			dialog.Owner = Window.GetWindow(this);

			// The dialog is shown through the dispatcher, so it opens after this click handler has
			// returned. ShowDialog returns a nullable bool, hence the comparison with true.
			Dispatcher.BeginInvoke(new Action(() => {
				if (dialog.ShowDialog() == true) {
					System.Windows.MessageBox.Show("Email sent.");
				}
			}));
		}

		private void PrintClicked(object sender, RoutedEventArgs e) {
			Dispatcher.BeginInvoke(new Action(() => {
				string html = PaprikaHtml.HtmlForGroceryList(_items, false);
				Windows.Utils.Printer.Shared.PrintHtml(html);
			}));
		}

		private void ClearClicked(object sender, RoutedEventArgs e) {
			MessageBoxDialog dialog = new MessageBoxDialog();
			dialog.Title = "Clear Grocery List";
			dialog.Message = "Are you sure you want to clear the grocery list?";
			dialog.FirstButtonText = "Clear All Items";
			dialog.SecondButtonText = "Clear Purchased";
			dialog.CancelButtonText = "Cancel";
			dialog.Icon = SystemIcons.Question;
			dialog.Owner = Window.GetWindow(this);

			// Only the first two buttons change data; Cancel, closing the dialog or a non-true
			// result does nothing.
			if (dialog.ShowDialog() == true) {
				if (dialog.ClickedButton == MessageBoxDialogButtons.FirstButton) {
					_groceryListManager.ClearGroceryList(true);
				} else if (dialog.ClickedButton == MessageBoxDialogButtons.SecondButton) {
					_groceryListManager.ClearGroceryList(false);
				}
			}
		}

        #endregion

        #region Filter Changed

        private void FilterChanged(object sender, RoutedEventArgs e) {
			var radioButton = sender as System.Windows.Controls.RadioButton;
			// Checked fires for the initially checked button while the XAML loads, before gridView
			// is set; the guard skips that call. Tag holds the filter's enum value as text: "0"
			// All, "1" Purchased, "2" To Buy.
			if (gridView != null) {
				FilterType = (GroceryListFilterType) int.Parse((string) radioButton.Tag);
			}
		}

		#endregion
		
		#region Grid View Cell Changed

		/// <summary>
		/// Saves whatever the click changed on the tracked entities, then broadcasts so that this
		/// grid and the tree both refresh.
		/// </summary>
		private void CheckBoxClicked(object sender, RoutedEventArgs e) {
			Context.SaveChanges();
			Paprika.Utils.MessengerUtil.SendEntityUpdated(GalaSoft.MvvmLight.Messaging.Messenger.Default, "groceries", ChangeSource.UI, null);
		}

		#endregion

		#region Context Menus

		private void ContextMenuOpened(object sender, RoutedEventArgs e) {
			ViewUtil.ProcessContextMenuOpened(gridView);

			ConsolidatedItem item = this.GetRightClickedItem<GridViewRow>(sender) as ConsolidatedItem;
			// Every row command is disabled when the right-click did not land on a row.
			purchasedContextMenuItem.IsEnabled = item != null;
			deleteContextMenuItem.IsEnabled = item != null;
			aislesMenu.IsEnabled = item != null;
			editContextMenuItem.IsEnabled = item != null;

			if (item != null) {
				// set up the menu item's state
				purchasedContextMenuItem.IsChecked = item.Purchased;
				foreach (MenuItem menuItem in aislesMenu.Items) {
					// Ticks the aisle entry whose header equals the item's aisle, so the item's
					// current aisle shows as checked.
					menuItem.IsChecked = menuItem.Header.Equals(item.Aisle);
				}
			}
		}

		private void TogglePurchasedClicked(object sender, RoutedEventArgs e) {
			var items = ViewUtil.GetSelectedAndRightClickedItems<ConsolidatedItem>(gridView);
			// Each item flips on its own. A purchased and an unpurchased item selected together
			// swap states rather than both becoming purchased.
			foreach (ConsolidatedItem item in items) {
				item.Purchased = !item.Purchased;
			}

			Context.SaveChanges();
			Paprika.Utils.MessengerUtil.SendEntityUpdated(GalaSoft.MvvmLight.Messaging.Messenger.Default, "groceries", ChangeSource.UI, null);
		}

		private void ChangeAisleClicked(object sender, RoutedEventArgs e) {
			// The header is the aisle name, because SetupContextMenu builds one entry per parser
			// aisle.
			string aisle = (string) ((MenuItem) sender).Header;

			var items = ViewUtil.GetSelectedAndRightClickedItems<ConsolidatedItem>(gridView);
			foreach (ConsolidatedItem item in items) {
				foreach (GroceryListItem gli in item.Items) {
					// Only entries whose aisle actually differs are changed and marked "modified",
					// so items already in that aisle keep their status.
					if (gli.Aisle != aisle) {
						gli.Aisle = aisle;
						gli.Status = "modified";
					}
				}
			}

			Context.SaveChanges();
			Paprika.Utils.MessengerUtil.SendEntityUpdated(GalaSoft.MvvmLight.Messaging.Messenger.Default, "groceries", ChangeSource.UI, null);
		}

		private void EditClicked(object sender, RoutedEventArgs e) {
			gridView.BeginEdit();
		}

		private void DeleteClicked(object sender, RoutedEventArgs e) {
			var items = ViewUtil.GetSelectedAndRightClickedItems<ConsolidatedItem>(gridView);
			// With nothing selected or right-clicked, no prompt is shown.
			if (items.Count == 0) {
				return;
			}

			if (System.Windows.MessageBox.Show(items.Count > 1 ? "Are you sure you want to delete these grocery list items?" : "Are you sure you want to delete this grocery list item?", "Delete", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
				// delete all the selected items
				foreach (ConsolidatedItem item in items) {
					// One consolidated row may stand for several stored items, and all of them are
					// deleted; a row combining three items causes three deletions.
					foreach (GroceryListItem gli in item.Items) {
						gli.DeleteObject();
					}
				}

				Context.SaveChanges();
				Paprika.Utils.MessengerUtil.SendEntityUpdated(GalaSoft.MvvmLight.Messaging.Messenger.Default, "groceries", ChangeSource.UI, null);
			}
		}

		#endregion

		#region Editing Data

		/// <summary>
		/// Supplies the placeholder row. Its aisle is never stored, because RowEditEnded takes the
		/// aisle from the parser.
		/// </summary>
		private void AddingNewDataItem(object sender, GridViewAddingNewEventArgs e) {
			ConsolidatedItem newItem = new ConsolidatedItem();
			newItem.Name = "New Item";
			newItem.Aisle = "Miscellaneous";
			e.NewObject = newItem;
		}

		private void RowEditEnded(object sender, GridViewRowEditEndedEventArgs e) {
			// Cancelled edits and inserts end here without touching the database.
			if (e.EditAction != GridViewEditAction.Commit) {
				return;
			}

			if (e.EditOperationType == GridViewEditOperationType.Insert) {
				// add the item to the DB
				ConsolidatedItem ci = (ConsolidatedItem) e.EditedItem;
				string ingredient;
				// The parser derives both the aisle and the ingredient from the typed name.
				string aisle = IngredientParser.SharedParser.GetAisle(ci.Name, out ingredient);

				GroceryListItem gli = Context.GroceryListItems.Create();
				gli.Initialize();
				gli.Name = ci.Name;
				gli.Aisle = aisle;
				gli.Ingredient = ingredient;

				Context.GroceryListItems.Add(gli);
				Context.SaveChanges();

				Paprika.Utils.MessengerUtil.SendEntityUpdated(GalaSoft.MvvmLight.Messaging.Messenger.Default, "groceries", ChangeSource.UI, null);

			} else if (e.EditOperationType == GridViewEditOperationType.Edit) {
				// update the item in the DB
				// if this is a consolidated item, delete all items and create a new one
				ConsolidatedItem ci = (ConsolidatedItem) e.EditedItem;
				string oldName = (string) e.OldValues["Name"];
				// Only a change to Name is written; if the name is unchanged, nothing is saved.
				if (ci.Name.Equals(oldName)) {
					return;
				}

				string newIngredient;
				string newAisle = IngredientParser.SharedParser.GetAisle(ci.Name, out newIngredient);

				// A single stored item is renamed in place and keeps its aisle and its other
				// fields. newAisle is used only when a replacement item is created.
				if (ci.Items.Count == 1) {
					// if there's only one item, we can update
					GroceryListItem gli = ci.Items[0];
					Context.CheckRefreshEntityForUpdate(gli);
					gli.Name = ci.Name;
					gli.Ingredient = newIngredient;
					gli.Status = "modified";
				} else {
					// if there are multiple items, we need to delete all items and create a new one
					foreach (GroceryListItem gli in ci.Items) {
						gli.DeleteObject();
					}

					GroceryListItem newItem = Context.GroceryListItems.Create();
					newItem.Initialize();
					newItem.Name = ci.Name;
					newItem.Aisle = newAisle;
					newItem.Ingredient = newIngredient;
					Context.GroceryListItems.Add(newItem);
				}

				Context.SaveChanges();
				Paprika.Utils.MessengerUtil.SendEntityUpdated(GalaSoft.MvvmLight.Messaging.Messenger.Default, "groceries", ChangeSource.UI, null);
			}
		}

		#endregion

		#region Settings Changed Notifications

		public void GroceryListSettingChanged(SettingChangedMessage m) {
			QueueRefresh();
			SetupGroupDescriptors();
		}

		#endregion

		#region Setup Context Menu

		private void SetupContextMenu() {
			foreach (string aisle in IngredientParser.SharedParser.Aisles) {
				// Adds one submenu entry per parser aisle, each wired to ChangeAisleClicked.
				MenuUtil.AddItem(aislesMenu, aisle, ChangeAisleClicked, null, true, true);
			}
		}

		#endregion

		#region Setup Group View

		private void SetupGroupDescriptors() {

			bool isGroupedByAisle = Properties.Settings.Default.GroceryListAisles;

			var groupDescriptor = new Telerik.Windows.Data.GroupDescriptor();
			// Groups by aisle when the GroceryListAisles setting is on, otherwise by recipe title.
			groupDescriptor.Member = isGroupedByAisle ? "Aisle" : "RecipeTitle";
			groupDescriptor.SortDirection = ListSortDirection.Ascending;

			// Clearing first keeps a single group level however often the settings change.
			gridView.GroupDescriptors.Clear();
			gridView.GroupDescriptors.Add(groupDescriptor);
		}

		#endregion

		#region Refresh Data

		protected override void RefreshData() {
			// The vertical offset is read before the new items are bound and restored afterwards,
			// so a refresh does not jump the grid back to the top.
			var scrollViewer = gridView.ChildrenOfType<GridViewScrollViewer>().FirstOrDefault();
			var offset = scrollViewer.VerticalOffset;

			_items = _groceryListManager.FetchGroceryList(_filterType, _selectedRecipe);
			gridView.ItemsSource = _items;

			scrollViewer.ScrollToVerticalOffset(offset);

			// The empty label shows only when the fetch returned zero rows.
			emptyLabel.Visibility = _items.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

			_needsRefresh = false;
		}

		#endregion

		#region Misc

		private void GridViewPreviewMouseDown(object sender, MouseButtonEventArgs e) {
			// tapping on an empty space in the grid should commit the edit
            if (e.OriginalSource is System.Windows.Controls.Grid) {
				if (gridView.CurrentCell != null && gridView.CurrentCell.IsInEditMode) {
					gridView.CurrentCell.CommitEdit();
                } else {
					// otherwise clear selection
					gridView.SelectedItems.Clear();
				}
            }
		}

        #endregion
    }
}
