/*
 * Composes and sends an email whose HTML body, subject and optional attachment the caller sets as
 * properties before showing the window. WindowLoaded prefills the recipient from the default email
 * setting. SendClicked checks stored credentials, splits the recipient list, places the optional
 * note as a paragraph right after the body tag in a local copy of the HTML, and disables the
 * buttons while EmailUtil sends asynchronously. The window closes only when the send succeeds; on
 * failure it stays open with EmailErrorMessage set, so the user can retry.
 */
using Paprika.Base;
using Paprika.Misc;
using Paprika.Utils;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;

namespace Paprika.Popups
{
    public partial class EmailDialog : BaseWindow
    {
        public string Subject { get; set; }
        public string Html { get; set; }
        public MemoryStream Attachment { get; set; }
        public string AttachmentName { get; set; }
        public string AttachmentDisplayName { get; set; }
        public string EmailErrorMessage { get; set; }

        public EmailDialog()
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            spinningWheel.IsSpinning = false;

            string email = Properties.Settings.Default.DefaultEmail;
            if (!string.IsNullOrEmpty(email)) { toTextBox.Text = email; }

            subjectTextBox.Text = Subject;

            if (Attachment == null)
            {
                attachmentsLabel.Visibility = Visibility.Hidden;
            }
            else
            {
                // Without a display name the label falls back to a generic count.
                attachmentsLabel.Content = AttachmentDisplayName ?? "1 attachment";
            }
        }

        private async void SendClicked(object sender, RoutedEventArgs e)
        {
            EmailCredential emailCredentials = new EmailCredential();
            // With unusable credentials nothing is sent; the user is sent to the email settings
            // instead.
            if (!emailCredentials.CredentialsAreValid)
            {
                MessageBox.Show("Please configure your email settings.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                NavigationManager.SharedManager.NavigateToEmailSettings();
                return;
            }

            string[] separator = new string[] { ",", " ", "\t" };
            string[] emailAddresses = toTextBox.Text.Trim().Split(separator, StringSplitOptions.RemoveEmptyEntries);

            // The note goes into a copy, so a retry after a failed send does not add it again.
            string html = Html;
            if (html.Length > 0 && !string.IsNullOrWhiteSpace(messageBox.Text))
            {
                // Matches the first opening body tag with any attributes; the lazy quantifier
                // stops at its first '>'.
                Regex expr = new Regex(@"<body[^>]*?>");
                try
                {
                    var match = expr.Match(html);
                    if (match.Success)
                    {
                        // The note goes directly after the tag, at the top of the body; when no
                        // body tag is found the HTML is sent unchanged.
                        int index = match.Index + match.Length;
                        html = html.Insert(index, "<p>" + messageBox.Text.Trim() + "</p>");
                    }
                }
                catch (Exception ex)
                {
                    // A failure here is only logged, and the send goes on with the unmodified
                    // HTML.
                    Console.WriteLine("P tag couldn't be inserted into email HTML: " + ex.Message);
                }
            }

            spinningWheel.IsSpinning = true;
            sendButton.IsEnabled = false;
            cancelButton.IsEnabled = false;

            // Cleared before each attempt so the check after sending reflects only this attempt.
            EmailErrorMessage = null;

            try
            {
                await EmailUtil.SendEmailAsync(emailCredentials, html, subjectTextBox.Text.Trim(), emailAddresses, Attachment, AttachmentName);
            }
            catch (Exception ex)
            {
                EmailErrorMessage = ex.Message;
                MessageBox.Show(EmailErrorMessage ?? "Unknown Error.", "Email Send Error");
            }
            finally
            {
                // Runs on success and failure alike, so the buttons come back for a retry.
                spinningWheel.IsSpinning = false;
                sendButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
            }

            if (EmailErrorMessage == null)
            {
                // The dialog closes before the confirmation appears.
                Close();
                MessageBox.Show("Email sent.");
            }
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
