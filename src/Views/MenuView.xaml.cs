/*
 * Shows one menu's name, notes and ordered items, and lets the user create or edit the menu and
 * add, edit or delete its items. Assigning Menu queues a refresh and returns the view to display
 * mode; RefreshData then copies the menu's fields into both the display and edit controls and
 * reloads its items into the list box. Every save goes through the shared Context and is followed
 * by an EntityUpdated message on "menus" or "menuitems". The handlers registered on load answer
 * those messages by queueing another refresh, so this view reloads after its own changes as well
 * as others'. UpdateHiddenViews switches between the empty label, the display panel and the edit
 * panel.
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
using System.Data.Entity;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using Menu = Paprika.Data.Menu;
using MenuItem = Paprika.Data.MenuItem;

namespace Paprika.Views
{
    public partial class MenuView : BaseUserControl
    {
        /// <summary>
        /// The menu being shown, or null for none. Any assignment, even of the same menu, queues a
        /// reload and leaves edit mode; with null the view shows only the empty label.
        /// </summary>
        public Menu Menu
        {
            get { return _menu; }

            set
            {
                _menu = value;

                QueueRefresh();

                // Passing false drops out of edit mode, so choosing another menu discards any edit
                // in progress.
                UpdateHiddenViews(false);
            }
        }

        /// <summary>
        /// Items of the current menu loaded by the last RefreshData, bound to the list box; null
        /// when no menu is set.
        /// </summary>
        private List<MenuItem> _menuItems;

        private Menu _menu;

        public MenuView()
        {
            InitializeComponent();
        }

        protected override void Control_Loaded(object sender, RoutedEventArgs e)
        {
            // If the Context no longer tracks the current menu, it is cleared through the Menu
            // setter instead of being refreshed.
            Messenger.Default.Register<EntityUpdatedMessage>(this, "menus", (m) =>
            {
                if (_menu != null && Context.Entry(_menu).State == EntityState.Detached)
                {
                    Menu = null;
                }
                else
                {
                    QueueRefresh();
                }
            });

            // A change to menu items only needs the item list reloaded, so no detached check is
            // done here.
            Messenger.Default.Register<EntityUpdatedMessage>(this, "menuitems", (m) => { QueueRefresh(); });

            UpdateHiddenViews(false);

            // Recipes dropped on the list box become new items of this menu (see OnDrop).
            DragDropManager.AddDropHandler(listBox, OnDrop);
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
        }

        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();
        }

        /// <summary>
        /// Shows the edit panel even when Menu is null, because UpdateHiddenViews hides everything
        /// only when not in edit mode; this is how a new menu is entered.
        /// </summary>
        public void ShowEditMode()
        {
            UpdateHiddenViews(true);

            nameTextBox.Focus();
        }

        private void SaveClicked(object sender, RoutedEventArgs e)
        {
            // With no current menu a new entity is created, so the comparison below is true only
            // in that case.
            var menu = Menu ?? Context.Menus.Create();
            if (menu != Menu)
            {
                menu.Initialize();
                // A new menu is placed after all others. The cast to int? makes Max return null on
                // an empty table, giving 0 + 1 = 1; if the highest OrderFlag is 4, the new menu
                // gets 5. Menus marked deleted still count toward the maximum.
                menu.OrderFlag = ((from i in Context.Menus select (int?)i.OrderFlag).Max() ?? 0) + 1;
            }

            menu.Name = nameTextBox.Text;
            menu.Notes = notesTextBox.Text;
            menu.Status = "modified";

            // A new menu is added to the set; an existing one is passed to
            // CheckRefreshEntityForUpdate before the save.
            if (Menu == null)
            {
                Context.Menus.Add(menu);
            }
            else
            {
                Context.CheckRefreshEntityForUpdate(menu);
            }

            Context.SaveChanges();

            // Making the saved menu current reloads the view and leaves edit mode, so a newly
            // created menu is shown right after it is saved.
            Menu = menu;
            Messenger.Default.SendEntityUpdated("menus", ChangeSource.UI);
        }

        /// <summary>
        /// Only switches panels; the text typed into the boxes stays until the next RefreshData
        /// overwrites it with the menu's values.
        /// </summary>
        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            UpdateHiddenViews(false);
        }

        private void EditClicked(object sender, RoutedEventArgs e)
        {
            UpdateHiddenViews(true);
        }

        private void AddRecipeClicked(object sender, RoutedEventArgs e)
        {
            // BeginInvoke opens the modal dialog after the click handler has returned, not inside
            // it.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                var dialog = new ChooseMenuRecipeDialog
                {
                    Owner = Window.GetWindow(this),
                    Menu = _menu
                };
                dialog.ShowDialog();

            }));
        }

        private void AddNoteClicked(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                var dialog = new EditMenuItemDialog
                {
                    Owner = Window.GetWindow(this),
                    Menu = _menu
                };
                dialog.ShowDialog();

            }));
        }

        /// <summary>
        /// Appends the dropped recipe to the current menu as a new item named after the recipe;
        /// drops are ignored while no menu is set.
        /// </summary>
        private void OnDrop(object sender, Telerik.Windows.DragDrop.DragEventArgs args)
        {
            if (_menu == null)
                return;

            var recipe = ((DataObject)args.Data).GetData("DraggedData") as Recipe;

            var menuItem = Context.MenuItems.Create();
            menuItem.Initialize();
            menuItem.Name = recipe.Name;
            menuItem.Menu = _menu;
            menuItem.Recipe = recipe;
            // DefaultIfEmpty(0) gives the first item OrderFlag 1; with existing flags 1, 2 and 5
            // the new item gets 6, so it sorts last in RefreshData.
            menuItem.OrderFlag = _menu.MenuItems.Select(i => i.OrderFlag).DefaultIfEmpty(0).Max() + 1;

            Context.MenuItems.Add(menuItem);
            Context.SaveChanges();

            Messenger.Default.SendEntityUpdated("menuitems", ChangeSource.UI);
        }


        /// <summary>
        /// Delete is enabled for any right-clicked item; Edit only for items without a recipe, the
        /// only kind EditMenuItemClicked will open.
        /// </summary>
        private void ContextMenuOpened(object sender, RoutedEventArgs e)
        {
            var rightClickedItem = this.GetRightClickedItem<RadListBoxItem>(sender) as MenuItem;

            deleteContextMenuItem.IsEnabled = rightClickedItem != null;
            editContextMenuItem.IsEnabled = rightClickedItem != null && rightClickedItem.Recipe == null;
        }

        private void EditMenuItemClicked(object sender, RoutedEventArgs e)
        {
            var rightClickedItem = this.GetRightClickedItem<RadListBoxItem>(sender) as MenuItem;
            // Repeats the check from ContextMenuOpened, so an item with a recipe never reaches the
            // edit dialog.
            if (rightClickedItem != null && rightClickedItem.Recipe == null)
            {
                var dialog = new EditMenuItemDialog
                {
                    Owner = Window.GetWindow(this),
                    Item = rightClickedItem
                };
                dialog.ShowDialog();
            }
        }

        private void DeleteMenuItemClicked(object sender, RoutedEventArgs e)
        {
            // The number of items returned here decides both whether to go on and whether the
            // prompt is worded for one item or several.
            var rightClickedItems = listBox.GetSelectedAndRightClickedItems<MenuItem>();
            if (rightClickedItems.Count == 0)
                return;

            if (MessageBox.Show(rightClickedItems.Count > 1 ? "Are you sure you want to delete these items?" : "Are you sure you want to delete this item?", 
                "Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                foreach (var item in rightClickedItems)
                {
                    // Each item is marked first and all of them are committed with one
                    // SaveChanges.
                    item.DeleteObject();
                }

                Context.SaveChanges();
                Messenger.Default.SendEntityUpdated("menuitems", ChangeSource.UI);
            }
        }

        /// <summary>
        /// With no menu and not editing, only the empty label shows. With a menu, or in edit mode
        /// for a new one, the grid shows and exactly one of the display and edit panels is visible.
        /// For example, Menu null and editMode true shows the grid with the edit panel.
        /// </summary>
        private void UpdateHiddenViews(bool editMode)
        {
            var hideAll = _menu == null && !editMode;
            menuGrid.Visibility = hideAll ? Visibility.Collapsed : Visibility.Visible;
            emptyLabel.Visibility = hideAll ? Visibility.Visible : Visibility.Collapsed;
            displayMenu.Visibility = !editMode ? Visibility.Visible : Visibility.Collapsed;
            editMenu.Visibility = editMode ? Visibility.Visible : Visibility.Collapsed;
            // Adding recipes needs a menu to attach them to.
            addButton.IsEnabled = Menu != null;
        }


        /// <summary>
        /// Fills both the read-only texts and the edit boxes, so Edit starts from the saved values.
        /// Items are loaded by the menu's Id, skipping those marked "deleted", in OrderFlag order.
        /// </summary>
        protected override void RefreshData()
        {
            nameText.Text = _menu != null ? _menu.Name : null;
            notesText.Text = _menu != null ? _menu.Notes : null;
            nameTextBox.Text = _menu != null ? _menu.Name : null;
            notesTextBox.Text = _menu != null ? _menu.Notes : null;

            if (_menu != null)
            {
                _menuItems = Context.MenuItems.Where(i => i.Status != "deleted" && i.Menu.Id == _menu.Id).OrderBy(i => i.OrderFlag).ToList();
            }
            else
            {
                _menuItems = null;
            }

            listBox.ItemsSource = _menuItems;

            // Marks the queued refresh as done.
            _needsRefresh = false;
        }
    }
}
