/*
 * Lets the user pick a scale factor from preset fractions and whole numbers, or type one. The
 * caller sets InitialScale and reads CurrentScale after DialogResult is true.
 */
using Paprika.Base;
using System.Collections.Generic;
using System.Windows;

namespace Paprika.Popups
{
    public partial class IngredientScaleDialog : BaseWindow
    {
        /// <summary>
        /// Static, so every instance shares one list of choices.
        /// </summary>
        static List<string> values = new List<string> { "1/2", "1/3", "1/4", "1/5", "1/6", "2/3", "3/4", "1", "2", "3", "4" };

        public string InitialScale { get; set; }
        /// <summary>
        /// Reads the combo's text, so a typed value that is not in the list is returned as typed.
        /// </summary>
        public string CurrentScale => scaleComboBox.Text;

        public IngredientScaleDialog()
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // A null or empty InitialScale starts the dialog at "1".
            string scale = !string.IsNullOrEmpty(InitialScale) ? InitialScale : "1";

            scaleComboBox.ItemsSource = values;
            scaleComboBox.SelectedValue = scale;
            // Setting Text as well shows the scale even when it is not one of the preset values.
            scaleComboBox.Text = scale;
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
