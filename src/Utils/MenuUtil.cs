/*
 * Extension helpers that build Telerik context menus in code: clickable items on a RadContextMenu
 * or in a RadMenuItem's submenu, separators, and clearing. One more overload adds a plain WPF
 * MenuItem to a standard ContextMenu. Both public Rad item overloads go through one private
 * builder, so header, click handler, tag, checkable and enabled state are set the same way for
 * both.
 */
using System.Windows;
using System.Windows.Controls; //Don't remove : required for ContextMenu extension method
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Paprika.Utils
{
    public static class MenuUtil
    {
        /// <summary>
        /// Works on any ItemCollection, so the same code fills top-level menus and nested submenus.
        /// </summary>
        private static void AddItem(ItemCollection items, string header, RadRoutedEventHandler click, object tag, bool isCheckable, bool isEnabled)
        {
            RadMenuItem item = new RadMenuItem();
            item.Header = header;
            item.Click += click;
            item.Tag = tag;
            item.IsCheckable = isCheckable;
            item.IsEnabled = isEnabled;
            items.Add(item);
        }

        /// <summary>
        /// With the defaults, the item is enabled, not checkable and has no tag.
        /// </summary>
        public static void AddItem(this RadContextMenu menu, string header, RadRoutedEventHandler click, object tag = null, bool isCheckable = false, bool isEnabled = true)
        {
            AddItem(menu.Items, header, click, tag, isCheckable, isEnabled);
        }

        public static void AddItem(this RadMenuItem item, string header, RadRoutedEventHandler click, object tag = null, bool isCheckable = false, bool isEnabled = true)
        {
            AddItem(item.Items, header, click, tag, isCheckable, isEnabled);
        }

        public static void AddSeparator(this RadContextMenu menu)
        {
            RadMenuItem item = new RadMenuItem();
            item.IsSeparator = true;
            menu.Items.Add(item);
        }

        public static void Clear(this RadContextMenu menu)
        {
            menu.Items.Clear();
        }

        /// <summary>
        /// Builds a standard WPF MenuItem with a RoutedEventHandler rather than the Telerik types,
        /// and has no enabled or checkable options.
        /// </summary>
        public static void AddItem(this ContextMenu menu, string title, RoutedEventHandler handler, object tag = null)
        {
            MenuItem item = new MenuItem();
            item.Click += handler;
            item.Tag = tag;
            item.Header = title;
            menu.Items.Add(item);
        }
    }
}
