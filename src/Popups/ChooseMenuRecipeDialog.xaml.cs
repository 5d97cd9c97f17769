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
    /// Picks a recipe with the meal planner's recipe picker and adds it to Menu, as a recipe
    /// dropped on the menu's list is added.
    /// </summary>
    public partial class ChooseMenuRecipeDialog : BaseWindow
    {
        public Menu Menu { get; set; }

        public ChooseMenuRecipeDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Done fires even with no selection; then nothing is added and the picker stays open.
        /// </summary>
        private void ChooseRecipeCompleted(object sender, EventArgs e)
        {
            var recipe = chooseRecipeControl.Recipe;
            if (recipe == null)
                return;

            var menuItem = Context.MenuItems.Create();
            menuItem.Initialize();
            menuItem.Name = recipe.Name;
            menuItem.Menu = Menu;
            menuItem.Recipe = recipe;
            // The same flag as MenuView.OnDrop: one past the highest in the menu, whatever the
            // item's status, so the first item gets 1.
            menuItem.OrderFlag = Menu.MenuItems.Select(i => i.OrderFlag).DefaultIfEmpty(0).Max() + 1;

            Context.MenuItems.Add(menuItem);
            Context.SaveChanges();

            Messenger.Default.SendEntityUpdated("menuitems", ChangeSource.UI);

            DialogResult = true;
        }

        private void ChooseRecipeCancelled(object sender, EventArgs e)
        {
            DialogResult = false;
        }
    }
}
