/*
 * Runs a recipe export as soon as the dialog loads and reports its progress. The caller sets
 * FileName, Recipes and ExportType before showing the dialog. The Loaded handler picks an HTML or
 * Paprika recipes exporter, wires up its progress and error events and awaits the export. A shared
 * CancellationTokenSource and the _isExporting flag let the button or closing the window cancel a
 * running export. Once the export returns, the button becomes a Done button that sets a true
 * DialogResult.
 */
using Paprika.Base;
using Paprika.Data;
using Paprika.Exporters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;

namespace Paprika.Popups
{
    /// <summary>
    /// Interaction logic for RecipeExporterDialog.xaml
    /// </summary>
    public partial class RecipeExporterDialog : BaseWindow
    {
        public string FileName { get; set; }
        public IEnumerable<Recipe> Recipes { get; set; }
        public ExportType ExportType { get; set; }

        private CancellationTokenSource _cts;
        /// <summary>
        /// True only while ExportRecipesAsync is being awaited; it decides whether the button and
        /// closing cancel the export or finish the dialog.
        /// </summary>
        private bool _isExporting;

        public RecipeExporterDialog()
        {
            InitializeComponent();
            Loaded += RecipeExporterDialog_Loaded;
            Closing += RecipeExporterDialog_Closing;
        }

        private void RecipeExporterDialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isExporting)
            {
                // This only signals the token; the export stops only where the exporter observes
                // CancellationToken.
                _cts.Cancel();
            }
        }

        private async void RecipeExporterDialog_Loaded(object sender, RoutedEventArgs e)
        {
            _cts = new CancellationTokenSource();
            progressBar.Visibility = Visibility.Visible;
            progressBar.IsIndeterminate = true;
            // The button stays hidden until the export returns, so it cannot be used to finish the
            // dialog early.
            okCancelButton.Visibility = Visibility.Hidden;

            RecipeExporter exporter;
            if (ExportType == ExportType.HTML)
            {
                // ExportType.HTML gets the HTML exporter, which also receives the file name here;
                // every other ExportType uses the Paprika recipes exporter.
                exporter = new HtmlExporter(HtmlOptions.ExportDefaults, FileName);
            }
            else
            {
                exporter = new PaprikarecipesExporter();
            }
            exporter.ExportFilename = FileName;
            exporter.CancellationToken = _cts.Token;
            exporter.ProgressUpdated += exporter_ProgressUpdated;
            exporter.Error += exporter_Error;
            _isExporting = true;
            await exporter.ExportRecipesAsync(Recipes);
            _isExporting = false;
            // ShowOk runs when ExportRecipesAsync returns normally and the button has not already
            // been made visible.
            if (!okCancelButton.IsVisible) {
                ShowOk();
            }
        }

        private void ShowOk()
        {
            // Maximum and Value are both set to 1 so the bar shows as full whatever the recipe
            // count was.
            progressBar.Maximum = 1;
            progressBar.Value = 1;
            progressBar.IsIndeterminate = false;
            okCancelButton.Content = "Done";
            okCancelButton.Visibility = Visibility.Visible;
        }

        private void exporter_Error(object sender, Exception e)
        {
            // BeginInvoke queues the update on the window's thread; the full exception text
            // replaces the message and the bar is hidden.
            this.Dispatcher.BeginInvoke( (Action) (() =>
            {
                this.Title = "Export Error";
                messageTextBlock.Text = e.ToString();
                progressBar.Visibility = Visibility.Hidden;
            }));
        }

        private void exporter_ProgressUpdated(object sender, string e)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                messageTextBlock.Text = e;
                var exporter = sender as RecipeExporter;
                // The bar stays indeterminate until the exporter knows TotalRecipes. The first
                // update that has a total switches it to a 0..total range, so a total of 40 with
                // 10 processed shows a quarter.
                if (exporter.TotalRecipes.HasValue) {
                    if (progressBar.IsIndeterminate) {
                        progressBar.IsIndeterminate = false;
                        progressBar.Minimum = 0;
                        progressBar.Maximum = exporter.TotalRecipes.Value;
                    }
                    // A missing processed count shows as 0.
                    progressBar.Value = exporter.NumberOfRecipesProcessed.GetValueOrDefault();
                }
            }));
        }

        private void okCancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isExporting)
            {
                _cts.Cancel();
            }
            else
            {
                // Setting DialogResult to true closes a dialog that was opened with ShowDialog.
                DialogResult = true;
            }
        }
    }
}
