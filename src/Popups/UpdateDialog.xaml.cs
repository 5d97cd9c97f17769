/*
 * Offers an available application update, showing the new and installed versions and a change log
 * loaded in an embedded Chromium browser. The caller sets the version, URL and hash properties
 * before showing the window. WindowLoaded fills in the text and browser and keeps a busy indicator
 * on until a frame finishes loading. The buttons either download the update through
 * DownloadUpdateDialog, skip this version, or postpone by seven days; skipping and postponing save
 * user settings and close the window.
 */
using CefSharp;
using Paprika.Base;
using Paprika.Utils;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Paprika.Popups
{
  public partial class UpdateDialog : BaseWindow
  {
    /// <summary>
    /// Built in code in WindowLoaded and added to webViewContainer, rather than declared in markup.
    /// </summary>
    private CefSharp.Wpf.ChromiumWebBrowser webView;

    public System.Version CurrentVersion { get; set; }
    public System.Version InstalledVersion { get; set; }
    public string DownloadUrl { get; set; }
    public string ChangeLogUrl { get; set; }
    public string Hash { get; set; }

    public UpdateDialog()
    {
      this.InitializeComponent();
    }

    protected override void WindowLoaded(object sender, RoutedEventArgs e)
    {
      this.descriptionLabel.Text = string.Format(
      "Paprika {0} is now available--you have {1}. Would you like to download it now?",
      CurrentVersion.ToString(3), InstalledVersion.ToString(3));
      this.image.Source = BitmapUtil.CreateFromIcon("/Resources/Paprika.ico", 64);
      webView = new CefSharp.Wpf.ChromiumWebBrowser();
      webView.FrameLoadEnd += LoadCompleted;
      webView.Address = ChangeLogUrl;
      webViewContainer.Children.Add(webView);
      busyIndicator.IsBusy = true;
    }

    private void LoadCompleted(object sender, FrameLoadEndEventArgs e)
    {
      // FrameLoadEnd fires for each frame that finishes, so the first finished frame hides the
      // indicator. BeginInvoke moves that change onto the window's thread.
      this.Dispatcher.BeginInvoke((Action)(() =>
      {
        this.busyIndicator.IsBusy = false;
      }));
    }

    private void UpdateClicked(object sender, RoutedEventArgs e)
    {
      var download = new DownloadUpdateDialog();
      download.DownloadUrl = this.DownloadUrl;
      download.Hash = this.Hash;
      download.Owner = this;
      // Modal on top of this dialog; the download URL and hash are passed through unchanged.
      download.ShowDialog();
    }

    private void SkipClicked(object sender, RoutedEventArgs e)
    {
      // The skipped version is saved as three components so it matches the format shown in the
      // description.
      Properties.Settings.Default.LastKnownVersion = CurrentVersion.ToString(3);
      Properties.Settings.Default.SkipCurrentVersion = true;
      Properties.Settings.Default.Save();
      Close();
    }

    private void RemindClicked(object sender, RoutedEventArgs e)
    {
      // The reminder is due seven days from now, stored as text through DateUtil.
      // SkipCurrentVersion is cleared so this version is offered again after that date.
      var remindDate = DateTime.Now + TimeSpan.FromDays(7);
      Properties.Settings.Default.RemindLater = DateUtil.ToString(remindDate);
      Properties.Settings.Default.LastKnownVersion = CurrentVersion.ToString(3);
      Properties.Settings.Default.SkipCurrentVersion = false;
      Properties.Settings.Default.Save();
      Close();
    }
  }
}
