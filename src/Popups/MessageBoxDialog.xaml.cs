/*
 * Shows a message box with an icon and up to three custom buttons. The caller sets Icon, Message
 * and the button texts before showing it, and after it closes reads ClickedButton to learn which
 * button was pressed.
 */
using Paprika.Base;
using System.Windows;
using System.Windows.Interop;

namespace Paprika.Popups
{
    public partial class MessageBoxDialog : BaseWindow
    {
        public System.Drawing.Icon Icon { get; set; }
        public string Message { get; set; }
        public string FirstButtonText { get; set; }
        public string SecondButtonText { get; set; }
        public string CancelButtonText { get; set; }
        public MessageBoxDialogButtons ClickedButton { get; set; }

        public MessageBoxDialog()
        {
            InitializeComponent();

            // Starts as the cancel button, so closing the window by any other means reports
            // cancel.
            ClickedButton = MessageBoxDialogButtons.CancelButton;
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Converts the System.Drawing icon's handle into a WPF image source; Icon must be set
            // before the window loads.
            image.Source = Imaging.CreateBitmapSourceFromHIcon(Icon.Handle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            textBlock.Text = Message;
            firstButton.Content = FirstButtonText;
            secondButton.Content = SecondButtonText;
            cancelButton.Content = CancelButtonText;
        }

        private void FirstButtonClicked(object sender, RoutedEventArgs e)
        {
            ClickedButton = MessageBoxDialogButtons.FirstButton;
            // The first and second buttons both return true, so callers tell them apart only by
            // ClickedButton.
            DialogResult = true;
        }

        private void SecondButtonClicked(object sender, RoutedEventArgs e)
        {
            ClickedButton = MessageBoxDialogButtons.SecondButton;
            DialogResult = true;
        }

        private void CancelButtonClicked(object sender, RoutedEventArgs e)
        {
            ClickedButton = MessageBoxDialogButtons.CancelButton;
            DialogResult = false;
        }
    }
}
