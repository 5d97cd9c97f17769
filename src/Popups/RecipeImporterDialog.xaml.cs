/*
 * Imports a recipe file on a background task as soon as the window loads, showing progress and the
 * outcome in the same window. StartImport creates a PaprikaImporter, hands it the UI dispatcher
 * and a cancellation token, and runs ImportFile through Task.Run. It then maps the result or the
 * exception to a title and a message. A recipe limit error instead closes the dialog and opens an
 * activation dialog. The _cts and _isImporting fields are shared with the button and closing
 * handlers, so either one can cancel a running import.
 */
using Paprika.Base;
using Paprika.Importers;
using Paprika.Misc;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Paprika.Popups
{
    public partial class RecipeImporterDialog : BaseWindow
    {
        public string FileName { get; set; }

        /// <summary>
        /// Created anew in StartImport; it is null until the window has loaded.
        /// </summary>
        private Paprika.Misc.PaprikaImporter _importer;
        private CancellationTokenSource _cts;
        /// <summary>
        /// True from the start of StartImport until its finally block runs.
        /// </summary>
        private bool _isImporting;

        public RecipeImporterDialog() 
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // The import starts on load, so FileName must be set before the window is shown.
            StartImport();
        }

        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Checking _importer avoids touching _cts before StartImport has created it.
            if (_isImporting && _importer != null)
            {
                _cts.Cancel();
            }
        }

        private async void StartImport()
        {
            this.progressBar.IsIndeterminate = true;
            this.okCancelButton.Visibility = Visibility.Collapsed;

            _importer = new PaprikaImporter();
            _importer.MainThreadDispatcher = this.Dispatcher;
            _importer.ProgressUpdated += ImporterProgressUpdated;
            _cts = new CancellationTokenSource();
            _importer.CancellationToken = _cts.Token;
            _isImporting = true;

            try {
                // The token given to Task.Run only stops the task from starting if cancellation
                // comes first. Cancelling a running import depends on the importer observing
                // CancellationToken. The count is whatever ImportFile returns.
                var count = await Task.Run( () => _importer.ImportFile(FileName), _cts.Token);
                Title = "Import Complete";
                this.messageTextBlock.Text = string.Format("Successfully imported {0} recipes.", count);
            }
            catch (OperationCanceledException) {
                Title = "Import Cancelled";
                this.messageTextBlock.Text = "Import Cancelled";
                Console.WriteLine("Recipe importer canceled.");
            }
            catch (RecipeLimitException)
            {
                // Setting DialogResult to false closes this dialog. The activation dialog then
                // opens non-modally under this dialog's owner.
                var activation = new ActivationDialog(false, true);
                activation.Owner = this.Owner;
                this.DialogResult = false;
                activation.Show();
            }
            catch (Exception ex) {
                Title = "Import Failed";
                this.messageTextBlock.Text = "There was a problem importing this file.";
                Console.WriteLine("Recipe importer error: " + ex.Message);
                progressBar.Visibility = Visibility.Collapsed;
            }
            finally {
                // Runs for every outcome, including cancellation and errors, so the importer is
                // always disposed and the button always reads Close.
                _importer.Dispose();
                this.okCancelButton.Content = "Close";
                this.okCancelButton.Visibility = Visibility.Visible;
                this.progressBar.IsIndeterminate = false;
                // Maximum and Value of 1 make the bar show as full whatever the import's outcome.
                this.progressBar.Maximum = 1;
                this.progressBar.Value = 1;
                _isImporting = false;
            }
        }

        private void ImporterProgressUpdated(object sender, string e)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                this.messageTextBlock.Text = e;
                var importer = sender as RecipeImporter;
                // The same rule as the exporter applies: the bar stays indeterminate until a total
                // is known, then uses 0..total. For example, 25 of 100 processed shows a quarter.
                if (importer.TotalRecipes.HasValue) {
                    if (this.progressBar.IsIndeterminate) {
                        this.progressBar.IsIndeterminate = false;
                        progressBar.Minimum = 0;
                        progressBar.Maximum = importer.TotalRecipes.Value;
                    }
                    this.progressBar.Value = importer.NumberOfRecipesProcessed.GetValueOrDefault();
                }
            }));
        }

        private void OkCancelClicked(object sender, RoutedEventArgs e)
        {
            if (_isImporting)
            {
                _cts.Cancel();
                // Cancels and closes at once with a false result. The awaited task still ends and
                // the finally block still disposes the importer.
                DialogResult = false;
            }
            else
            {
                DialogResult = true;
            }
        }
    }
}
