/*
 * Shows a tree of grocery-list scopes beside a grocery list grid and keeps the two in step.
 * RefreshData builds the tree from two fixed entries followed by the distinct recipe names of
 * non-deleted grocery items. Choosing a node passes its string to groceryListView.SelectedRecipe,
 * which makes the grid refetch. While the control is loaded, each "groceries"
 * EntityUpdatedMessage, which the grid sends after its saves, queues a rebuild of the tree. The
 * remembered selection in _selectedItem is reapplied after every rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Paprika.Base;
using Paprika.Commands;
using Paprika.Data;
using Paprika.Ingredients;
using Paprika.Misc;
using Paprika.Popups;
using Paprika.Properties;
using Paprika.Utils;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Paprika.Views {
	/// <summary>
	/// Interaction logic for GroceriesView.xaml
	/// </summary>
	public partial class GroceriesView : BaseUserControl {

		/// <summary>
		/// The node string last chosen, kept so a rebuilt tree can select it again; it starts at
		/// the whole-list entry.
		/// </summary>
		string _selectedItem;

		public GroceriesView() {
			InitializeComponent();

			_selectedItem = GroceryListItem.EntireGroceryList;
		}

		#region Control Lifecycle

		protected override void Control_Loaded(object sender, RoutedEventArgs e) {

			// The registration lasts until Control_Unloaded removes it with the same "groceries"
			// token.
			GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<EntityUpdatedMessage>(this, "groceries", m => {
				QueueRefresh();
            } );

			QueueRefresh();
		}

		protected override void Control_Unloaded(object sender, RoutedEventArgs e) {
			GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister<EntityUpdatedMessage>(this, "groceries");
		}

		public override void ViewWillAppear() {
			base.ViewWillAppear();
			groceryListView.ViewWillAppear();
		}

		public override void ViewWillDisappear() {
			base.ViewWillDisappear();
			groceryListView.ViewWillDisappear();
		}

		#endregion

		#region Tree View

		private void TreeViewSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            // The guard skips selection changes raised before the grid field has been assigned.
            if (groceryListView != null) {
				_selectedItem = (string) treeView.SelectedItem;
				groceryListView.SelectedRecipe = _selectedItem;
            }
        }

		/// <summary>
		/// Recipe nodes get the folder icon, and the selected state of every node shows a
		/// white-tinted copy of its image.
		/// </summary>
		private void TreeViewItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e) {
			RadTreeViewItem item = e.PreparedItem;
			string groceryListItem = item.DataContext as string;

			string iconName = null;
			if (groceryListItem == GroceryListItem.EntireGroceryList) {
				iconName = "home.png";
			} else if (groceryListItem == GroceryListItem.MyItems) {
				iconName = "user.png";
			} else {
				iconName = "folder.png";
			}

			if (iconName != null) {
				BitmapImage iconBitmap = BitmapUtil.CreateFromResource("/Resources/Images/Icons/" + iconName);
				BitmapSource whiteIconBitmap = BitmapUtil.ColorImage(iconBitmap, System.Windows.Media.Colors.White);

				item.DefaultImageSrc = iconBitmap;
				item.SelectedImageSrc = whiteIconBitmap;
			}
		}

		#endregion

		#region Context Menu

		/// <summary>
		/// The two fixed entries cannot be deleted. Any other string, or a click that hits no node,
		/// leaves Delete enabled, and DeleteClicked then ignores a null item.
		/// </summary>
		private void ContextMenuOpened(object sender, RoutedEventArgs e) {
			string item = this.GetRightClickedItem<RadTreeViewItem>(sender) as string;
			if (item == GroceryListItem.EntireGroceryList) {
				deleteContextMenuItem.IsEnabled = false;
			} else if (item == GroceryListItem.MyItems) {
				deleteContextMenuItem.IsEnabled = false;
			} else {
				deleteContextMenuItem.IsEnabled = true;
			}
		}

		private void DeleteClicked(object sender, RoutedEventArgs e) {
			string item = this.GetRightClickedItem<RadTreeViewItem>(sender) as string;
			if (item != null) {
				if (System.Windows.MessageBox.Show("Are you sure you want to remove this recipe from the grocery list?", "Delete", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
					groceryListView.GroceryListManager.DeleteItemsForRecipe(item);
					// The deleted recipe's node disappears on the next rebuild, so selection moves
					// to the whole list; this also resets the grid through
					// TreeViewSelectionChanged.
					treeView.SelectedItem = GroceryListItem.EntireGroceryList;
				}
			}
		}

		#endregion

		protected override void RefreshData() {

			var items = new List<string>();
			items.Add(GroceryListItem.EntireGroceryList);
			items.Add(GroceryListItem.MyItems);

			// Names are distinct case-sensitively but sorted case-insensitively, so "Soup" and
			// "soup" both appear, next to each other.
			var entireList = Context.GroceryListItems
									.Where(i => i.RecipeName != null)
									.Where(i => i.Status != "deleted")
									.Select(i => i.RecipeName)
									.Distinct()
									.OrderBy(i => i.ToLower())
									.ToList();

			foreach (string i in entireList) {
				items.Add(i);
			}

			treeView.ItemsSource = items;
			// Reapplies the remembered node after the item list has been replaced.
			treeView.SelectedItem = _selectedItem;
			_needsRefresh = false;
		}
	}
}
