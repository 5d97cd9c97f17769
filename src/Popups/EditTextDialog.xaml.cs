using System.Windows;

using Paprika.Base;

namespace Paprika.Popups
{
    /// <summary>
    /// Interaction logic for EditTextDialog.xaml
    /// </summary>
    public partial class EditTextDialog : BaseWindow
    {
        /// <summary>
        /// The text shown for editing. It is put in the box when the window loads, so it has to be
        /// set before ShowDialog.
        /// </summary>
        public string InitialText { get; set; }

        /// <summary>
        /// The field being edited (for example "Ingredients"). It names the window and is handed
        /// back unchanged, so the caller knows where Text goes.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// The edited text. The caller reads it only when ShowDialog returned true.
        /// </summary>
        public string Text
        {
            get { return textBox.Text; }
        }

        public EditTextDialog()
            : base()
        {
            this.InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            Title = "Edit " + Key;
            textBox.Text = InitialText;
            // The caret goes to the end, after the text that was just appended.
            textBox.Focus();
            textBox.CaretIndex = textBox.Text.Length;
        }

        private void SaveClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
