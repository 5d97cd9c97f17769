/*
 * Lists the pantry items not marked deleted in a grid grouped by aisle, with a label shown when
 * the list is empty. New items are entered in a modal dialog, and selected or right-clicked items
 * are deleted through the context menu. After a delete the view saves and sends a "pantry"
 * message, which the handler registered on load answers by queueing a reload.
 */
using GalaSoft.MvvmLight.Messaging;
using Paprika.Base;
using Paprika.Data;
using Paprika.Misc;
using Paprika.Popups;
using Paprika.Utils;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Paprika.Views
{
    public partial class PantryView : BaseUserControl
    {
        /// <summary>
        /// Created once on load and added to the grid again on every refresh.
        /// </summary>
        private GroupDescriptor groupDescriptor;

        public PantryView()
        {
            InitializeComponent();
        }

        protected override void Control_Loaded(object sender, RoutedEventArgs e)
        {
            groupDescriptor = new GroupDescriptor();
            groupDescriptor.Member = "Aisle";
            groupDescriptor.SortDirection = ListSortDirection.Ascending;

            Messenger.Default.Register<EntityUpdatedMessage>(this, "pantry", (m) => { QueueRefresh(); });
            QueueRefresh();
        }

        protected override void Control_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
        }

        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();
        }

        private void AddClicked(object sender, RoutedEventArgs e)
        {
            var dialog = new AddPantryItemDialog();
            dialog.Owner = Window.GetWindow(this);
            dialog.ShowDialog();
        }

        private void ContextMenuOpened(object sender, RoutedEventArgs e)
        {
            // Delete is enabled only when the helper below returns at least one item;
            // DeleteClicked asks the same helper again to decide what to delete.
            gridView.ProcessContextMenuOpened();
            var rightClickedItems = gridView.GetSelectedAndRightClickedItems<PantryItem>();
            deleteContextMenuItem.IsEnabled = rightClickedItems.Count > 0;
        }

        private void DeleteClicked(object sender, RoutedEventArgs e)
        {
            var rightClickedItems = gridView.GetSelectedAndRightClickedItems<PantryItem>();
            if (rightClickedItems.Count == 0) return;

            // The prompt's wording follows the number of items: one gets "this item", more get
            // "these items".
            if (MessageBox.Show(rightClickedItems.Count > 1 ? "Are you sure you want to delete these items?" : "Are you sure you want to delete this item?",
                "Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                foreach (var item in rightClickedItems)
                {
                    item.DeleteObject();
                }

                Context.SaveChanges();
                Messenger.Default.SendEntityUpdated("pantry", ChangeSource.UI);
            }

        }

        protected override void RefreshData()
        {
            // Items are ordered by ingredient here; the grid then groups them by aisle in
            // ascending order.
            var pantryItems = Context.PantryItems.Where(i => i.Status != "deleted").OrderBy(i => i.Ingredient).ToList();

            gridView.ItemsSource = pantryItems;
            // Clearing before adding keeps the one descriptor from being added again on each
            // refresh.
            gridView.GroupDescriptors.Clear();
            gridView.GroupDescriptors.Add(groupDescriptor);

            emptyLabel.Visibility = pantryItems.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

            _needsRefresh = false;
        }
    }
}
