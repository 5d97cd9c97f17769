using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Paprika.Base;
using Paprika.Data;
using Paprika.Misc;
using Paprika.Utils;

using GalaSoft.MvvmLight.Messaging;

namespace Paprika.Popups
{
    /// <summary>
    /// Interaction logic for EditBookmarksDialog.xaml
    /// </summary>
    public partial class EditBookmarksDialog : BaseWindow
    {
        /// <summary>
        /// The bookmarks that are not deleted, in OrderFlag order, as the list shows them.
        /// </summary>
        private List<Bookmark> _bookmarks;

        public EditBookmarksDialog()
            : base()
        {
            this.InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            RefreshData(null);
        }

        private void BookmarkSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var bookmark = listBox.SelectedItem as Bookmark;

            titleTextBox.Text = bookmark != null ? bookmark.Title : null;
            urlTextBox.Text = bookmark != null ? bookmark.Url : null;
            editPanel.IsEnabled = bookmark != null;
        }

        /// <summary>
        /// Writes the two fields into the selected bookmark. As in AddBookmarkDialog, both are
        /// required: with either one empty, nothing changes.
        /// </summary>
        private void RenameClicked(object sender, RoutedEventArgs e)
        {
            var bookmark = listBox.SelectedItem as Bookmark;
            if (bookmark == null || titleTextBox.Text.Length == 0 || urlTextBox.Text.Length == 0)
                return;

            bookmark.Title = titleTextBox.Text;
            bookmark.Url = urlTextBox.Text;
            bookmark.Status = "modified";

            SaveAndRefresh(bookmark);
        }

        private void MoveUpClicked(object sender, RoutedEventArgs e)
        {
            Move(-1);
        }

        private void MoveDownClicked(object sender, RoutedEventArgs e)
        {
            Move(1);
        }

        /// <summary>
        /// Swaps the selected bookmark with its neighbour, then numbers the whole list 1, 2, 3...
        /// in its new order. Only bookmarks whose OrderFlag changes are marked modified, so a sync
        /// pushes just those.
        /// </summary>
        private void Move(int offset)
        {
            var bookmark = listBox.SelectedItem as Bookmark;
            if (bookmark == null)
                return;

            int index = _bookmarks.IndexOf(bookmark);
            int newIndex = index + offset;
            if (newIndex < 0 || newIndex >= _bookmarks.Count)
                return;

            _bookmarks.RemoveAt(index);
            _bookmarks.Insert(newIndex, bookmark);

            for (int i = 0; i < _bookmarks.Count; i++)
            {
                if (_bookmarks[i].OrderFlag != i + 1)
                {
                    _bookmarks[i].OrderFlag = i + 1;
                    _bookmarks[i].Status = "modified";
                }
            }

            SaveAndRefresh(bookmark);
        }

        /// <summary>
        /// DeleteObject marks the bookmark deleted for the next sync when logged in and removes it
        /// at once otherwise; either way the list no longer shows it.
        /// </summary>
        private void DeleteClicked(object sender, RoutedEventArgs e)
        {
            var bookmark = listBox.SelectedItem as Bookmark;
            if (bookmark == null)
                return;

            if (MessageBox.Show(string.Format("Delete {0}?", bookmark.Title), "Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                bookmark.DeleteObject();
                SaveAndRefresh(null);
            }
        }

        private void DoneClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        /// <summary>
        /// Every change is saved at once, so closing the dialog leaves nothing pending in the
        /// shared context.
        /// </summary>
        private void SaveAndRefresh(Bookmark selected)
        {
            Context.SaveChanges();

            MessengerUtil.SendEntityUpdated(Messenger.Default, "bookmarks", ChangeSource.UI, null);

            RefreshData(selected);
        }

        private void RefreshData(Bookmark selected)
        {
            _bookmarks = Context.Bookmarks.Where(b => b.Status != "deleted").OrderBy(b => b.OrderFlag).ThenBy(b => b.Title).ToList();

            listBox.ItemsSource = _bookmarks;
            listBox.SelectedItem = selected;
            emptyLabel.Visibility = _bookmarks.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            // Setting the same selection raises no SelectionChanged, so the fields are updated here.
            BookmarkSelectionChanged(listBox, null);
        }
    }
}
