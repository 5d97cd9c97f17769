using Paprika.Base;
using Paprika.Utils;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;

namespace Paprika.Popups
{
    /// <summary>
    /// Downloads the installer of a new version, checks it against the SHA-256 the update feed
    /// gave, and starts it. A file that does not match is deleted and never run.
    /// </summary>
    public partial class DownloadUpdateDialog : BaseWindow
    {
        public string DownloadUrl { get; set; }
        /// <summary>
        /// Lowercase hex, the form FileUtil.SHA256 returns; the comparison ignores case.
        /// </summary>
        public string Hash { get; set; }

        private CancellationTokenSource _cts;
        private bool _isDownloading;

        public DownloadUpdateDialog()
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            StartDownload();
        }

        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isDownloading)
            {
                _cts.Cancel();
            }
        }

        private async void StartDownload()
        {
            // The installer keeps its own file name, in the temp folder.
            string fileName = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(DownloadUrl).LocalPath));

            this.messageTextBlock.Text = "Downloading update...";
            this.progressBar.IsIndeterminate = true;

            // _cts is created before _isDownloading goes true, because the cancel paths use it
            // once the flag is set.
            _cts = new CancellationTokenSource();
            _isDownloading = true;

            try
            {
                var httpClient = new HttpClient { DefaultRequestHeaders = { { "User-Agent", SystemUtil.UserAgent() } } };
                using (var response = await httpClient.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead, _cts.Token))
                {
                    response.EnsureSuccessStatusCode();

                    // Without a length the bar stays indeterminate.
                    long? length = response.Content.Headers.ContentLength;
                    if (length.HasValue)
                    {
                        this.progressBar.IsIndeterminate = false;
                        this.progressBar.Minimum = 0;
                        this.progressBar.Maximum = length.Value;
                    }

                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = File.Create(fileName))
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, _cts.Token)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, _cts.Token);
                            this.progressBar.Value += read;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelled from the button or by closing the window, which is closing already.
                File.Delete(fileName);
                return;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Update download error: " + ex.Message);
                File.Delete(fileName);
                ShowFinished("Update Failed", "The update could not be downloaded. Please try again later.");
                return;
            }
            finally
            {
                _isDownloading = false;
            }

            if (!string.Equals(FileUtil.SHA256(fileName), Hash, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(fileName);
                ShowFinished("Update Failed", "The downloaded update could not be verified and was not started. Please try again later.");
                return;
            }

            // The installer runs on its own; this dialog closes and the update dialog stays open.
            Process.Start(fileName);
            DialogResult = true;
        }

        private void ShowFinished(string title, string message)
        {
            Title = title;
            this.messageTextBlock.Text = message;
            this.progressBar.Visibility = Visibility.Collapsed;
            this.okCancelButton.Content = "Close";
        }

        private void OkCancelClicked(object sender, RoutedEventArgs e)
        {
            // During a download, one click both cancels and closes with DialogResult false.
            if (_isDownloading)
            {
                _cts.Cancel();
            }
            DialogResult = false;
        }
    }
}
