/*
 * Lists the menus not marked deleted in a tree view, sorted by name ignoring case, and shows the
 * selected one in an embedded MenuView next to a recipe list. Selecting a node assigns
 * menuView.Menu; Add clears the selection and opens MenuView's editor for a new menu. Deleting a
 * menu saves, broadcasts on "menus" and clears the selection. The handler registered on load
 * answers "menus" messages by queueing a reload of the tree. Appearance calls are passed on to the
 * two child views.
 */
using GalaSoft.MvvmLight.Messaging;
using Paprika.Data;
using Paprika.Misc;
using Paprika.Popups;
using Paprika.Utils;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;
using System.Windows.Controls;
using Paprika.Base;
using Telerik.Windows.Data;
using Telerik.Windows.DragDrop;
using Telerik.Windows.Input;
using System.Windows.Media;
using System.Data.Entity;
using System;
using Menu = Paprika.Data.Menu;

namespace Paprika.Views
{
    public partial class MenusView : BaseUserControl
    {
        public MenusView()
        {
            InitializeComponent();
        }

        protected override void Control_Loaded(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Register<EntityUpdatedMessage>(this, "menus", (m) => { QueueRefresh(); });
            QueueRefresh();
        }

        protected override void Control_Unloaded(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// The base call runs before the embedded views are told, so this view appears before its
        /// children.
        /// </summary>
        public override void ViewWillAppear()
        {
            base.ViewWillAppear();

            menuView.ViewWillAppear();
            dragRecipesView.ViewWillAppear();
        }

        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();

            menuView.ViewWillDisappear();
            dragRecipesView.ViewWillDisappear();
        }

        /// <summary>
        /// Clearing the selection can assign menuView.Menu again, and every assignment runs
        /// UpdateHiddenViews(false), so ShowEditMode must come last or the edit panel would be
        /// hidden again.
        /// </summary>
        private void AddClicked(object sender, RoutedEventArgs e)
        {
            menuView.Menu = null;
            treeView.SelectedItem = null;
            menuView.ShowEditMode();
        }

        private void TreeViewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null check covers a selection change that fires before menuView has been set.
            if (menuView != null)
                menuView.Menu = (Menu)treeView.SelectedItem;
        }

        private void TreeViewItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e)
        {
            var item = e.PreparedItem;
            // Each prepared node gets the folder icon and a white-tinted copy of it for the
            // selected state; both are created anew for every node.
            var normal = BitmapUtil.CreateFromResource("/Resources/Images/Icons/folder.png");
            var selected = BitmapUtil.ColorImage(normal, Colors.White);
            item.DefaultImageSrc = normal;
            item.SelectedImageSrc = selected;
        }

        private void ContextMenuOpened(object sender, RoutedEventArgs e)
        {
            // Delete is enabled only when the right-clicked node is a menu.
            var rightClickedItem = this.GetRightClickedItem<RadTreeViewItem>(sender) as Menu;
            deleteContextMenuItem.IsEnabled = rightClickedItem != null;
        }

        private void DeleteClicked(object sender, RoutedEventArgs e)
        {
            var rightClickedItem = this.GetRightClickedItem<RadTreeViewItem>(sender) as Menu;         
            if (rightClickedItem != null)
            {
                if (MessageBox.Show("Are you sure you want to delete this item?", "Delete", MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    rightClickedItem.DeleteObject();
                    Context.SaveChanges();
                    Messenger.Default.SendEntityUpdated("menus", ChangeSource.UI);
                    // Clearing the selection raises TreeViewSelectionChanged, which sets the
                    // MenuView's menu to null so it stops showing the deleted menu.
                    treeView.SelectedItem = null;
                }

            }
        }

        protected override void RefreshData()
        {
            // Lowercasing the name makes the sort ignore case.
            var menus = Context.Menus.Where(m => m.Status != "deleted").OrderBy(m => m.Name.ToLower()).ToList();
            treeView.ItemsSource = menus;

            _needsRefresh = false;
        }
    }

}
