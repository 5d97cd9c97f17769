/*
 * Shows the menus that are not marked "deleted", sorted by name without regard to case, for the
 * user to pick one. Done and Cancel only raise events, and the host reads the choice from the Menu
 * property.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Paprika.Base;
using Paprika.Data;

namespace Paprika.Popups
{
    public partial class ChooseMealMenuControl : BaseUserControl
    {
        /// <summary>
        /// Reads the list's selection, so the value is null when nothing is selected. Setting it
        /// selects that menu if it is in the list.
        /// </summary>
        public Data.Menu Menu
        {
            get { return (Data.Menu)listBox.SelectedItem; }
            set { listBox.SelectedItem = value; }
        }

        public event EventHandler ChooseMenuCompleted;
        public event EventHandler ChooseMenuCancelled;

        public ChooseMealMenuControl()
            : base()
        {
            this.InitializeComponent();
        }

        protected override void Control_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshData();
        }

        private void DoneClicked(object sender, RoutedEventArgs e)
        {
            // If no handler is attached, the click does nothing.
            if (ChooseMenuCompleted != null)
                ChooseMenuCompleted(this, new EventArgs());
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            if (ChooseMenuCancelled != null)
                ChooseMenuCancelled(this, new EventArgs());
        }

        protected override void RefreshData()
        {
            // Sorting by the lowercased name keeps names that differ only in case next to each
            // other.
            var menus = Context.Menus.Where(m => m.Status != "deleted").OrderBy(m => m.Name.ToLower()).ToList();
            listBox.ItemsSource = menus;

            // The empty label is shown only when there are no menus left after the filter.
            emptyLabel.Visibility = (menus.Count > 0) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
