using Paprika.Base;
using Paprika.Data;
using Paprika.Misc;
using Paprika.Utils;
using System;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;

namespace Paprika.Popups
{
    /// <summary>
    /// Adds a note item to Menu, or edits the note Item when that is set.
    /// </summary>
    public partial class EditMenuItemDialog : BaseWindow
    {
        public Menu Menu { get; set; }
        public MenuItem Item { get; set; }

        public EditMenuItemDialog()
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            if (Item != null)
            {
                Title = "Edit Note";
                nameTextBox.Text = Item.Name;
            }

            nameTextBox.Focus();
        }

        /// <summary>
        /// An empty note does nothing, and the dialog stays open.
        /// </summary>
        private void SaveClicked(object sender, RoutedEventArgs e)
        {
            if (nameTextBox.Text.Length == 0)
                return;

            var item = Item;
            if (item == null)
            {
                item = Context.MenuItems.Create();
                item.Initialize();
                item.Menu = Menu;
                // As MenuView numbers a dropped recipe: one past the highest flag in the menu,
                // whatever the item's status, so the first item gets 1.
                item.OrderFlag = Menu.MenuItems.Select(i => i.OrderFlag).DefaultIfEmpty(0).Max() + 1;
            }

            // A note is an item without a recipe.
            item.Name = nameTextBox.Text;
            item.Status = "modified";

            if (Item == null)
            {
                Context.MenuItems.Add(item);
            }
            else
            {
                Context.CheckRefreshEntityForUpdate(item);
            }

            Context.SaveChanges();

            Messenger.Default.SendEntityUpdated("menuitems", ChangeSource.UI);

            DialogResult = true;
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
