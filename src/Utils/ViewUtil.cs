/*
 * Works out which data item a click or context-menu right-click refers to in Telerik views. It
 * searches from the clicked visual element up to a container of a given type and returns that
 * container's DataContext. For grids it also adjusts the selection when a context menu opens. It
 * can also merge the current selection with the right-clicked item for commands that act on
 * several items.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Paprika.Utils
{
    public static class ViewUtil
    {
        public static object GetClickedItem<T>(RoutedEventArgs e) where T : FrameworkElement
        {
            // Searches the ancestors of the event's original source for an element of type T; no
            // match gives null.
            var clickedElement = (e.OriginalSource as FrameworkElement).ParentOfType<T>();

            return (clickedElement == null) ? null : clickedElement.DataContext;
        }

        /// <summary>
        /// Takes either the context menu itself or one of its items as sender, tracing a menu item
        /// to its owning RadContextMenu. Any other sender gives null.
        /// </summary>
        public static object GetRightClickedItem<T>(object sender) where T : FrameworkElement
        {
            if (sender is RadContextMenu)
            {
                return GetRightClickedItem<T>(sender as RadContextMenu);
            }
            else if (sender is RadMenuItem)
            {
                return GetRightClickedItem<T>((sender as RadMenuItem).Menu as RadContextMenu);
            }

            return null;
        }

        private static object GetRightClickedItem<T>(RadContextMenu menu) where T: FrameworkElement
        {
            var element = menu.GetClickedElement<T>();

            return (element == null) ? null : element.DataContext;
        }

        /// <summary>
        /// Makes a right-click act on the selection. Without Ctrl or Shift, right-clicking a row
        /// outside the selection, or an area with no row, clears the selection, and the clicked row
        /// is then selected. Right-clicking a row already selected keeps the whole selection. The
        /// clicked item also becomes the grid's current item.
        /// </summary>
        public static void ProcessContextMenuOpened(this RadGridView gridView)
        {
            GridViewRowItem rowItem = RadContextMenu.GetContextMenu(gridView).GetClickedElement<GridViewRowItem>();
            object clickedItem = (rowItem == null) ? null : rowItem.DataContext;

            bool isMultiSelect = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool isRangeSelect = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

            if (!isMultiSelect && !isRangeSelect && !gridView.SelectedItems.Contains(clickedItem))
            {
                gridView.SelectedItems.Clear();
            }

            if (rowItem != null)
            {
                rowItem.IsSelected = true;
            }

            if (clickedItem != null)
            {
                gridView.CurrentItem = clickedItem;
            }
        }

        public static List<T> GetSelectedAndRightClickedItems<T>(this RadGridView gridView)
        {
            return GetSelectedAndRightClickedItems<T>(gridView.SelectedItems.Cast<T>().ToList(), gridView);
        }

        public static List<T> GetSelectedAndRightClickedItems<T>(this RadListBox listBox)
        {
            return GetSelectedAndRightClickedItems<T>(listBox.SelectedItems.Cast<T>().ToList(), listBox);
        }

        /// <summary>
        /// Returns the selected items plus the right-clicked item if it is not already among them.
        /// With {A,B} selected, right-clicking C gives [A,B,C] and right-clicking B gives [A,B].
        /// The list is a copy made by ToList, so adding to it leaves the control's selection
        /// unchanged.
        /// </summary>
        private static List<T> GetSelectedAndRightClickedItems<T>(List<T> items, FrameworkElement control)
        {
            var clickedItem = GetRightClickedItem<RadListBoxItem>(RadContextMenu.GetContextMenu(control));

            if (clickedItem != null && !items.Contains((T)clickedItem))
            {
                items.Add((T)clickedItem);
            }

            return items;
        }
    }
}
