/*
 * Collects a bookmark title and URL, which callers can prefill through the two properties that
 * wrap the text boxes. On Save it creates a bookmark ordered after all existing ones, stores it,
 * and broadcasts a "bookmarks" update. It then closes with a true DialogResult.
 */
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
    /// Interaction logic for AddBookmarkDialog.xaml
    /// </summary>
    public partial class AddBookmarkDialog : BaseWindow
    {
        public string BookmarkTitle
        {
            get { return titleTextBox.Text; }
            set { titleTextBox.Text = value; }
        }

        public string BookmarkUrl
        {
            get { return urlTextBox.Text; }
            set { urlTextBox.Text = value; }
        }

        public AddBookmarkDialog()
            : base()
        {
            this.InitializeComponent();
        }

        private void SaveClicked(object sender, RoutedEventArgs e)
        {
            // If either box is empty, Save does nothing and the dialog stays open. Text made only
            // of spaces still passes this check.
            if (titleTextBox.Text.Length == 0 || urlTextBox.Text.Length == 0)
                return;

            var bookmark = Context.Bookmarks.Create();
            bookmark.Initialize();
            bookmark.Title = BookmarkTitle;
            bookmark.Url = BookmarkUrl;
            // Casting to int? lets Max return null on an empty table instead of throwing. For
            // example, existing flags 1 and 4 give 5, and no bookmarks gives 0 + 1 = 1.
            bookmark.OrderFlag = (Context.Bookmarks.Select(b => (int?)b.OrderFlag).Max() ?? 0) + 1;
            Context.Bookmarks.Add(bookmark);
            Context.SaveChanges();

            // The update is sent only after SaveChanges, so listeners see the stored bookmark.
            MessengerUtil.SendEntityUpdated(Messenger.Default, "bookmarks", ChangeSource.UI, null);

            // Setting DialogResult closes a window that was opened with ShowDialog.
            DialogResult = true;
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
