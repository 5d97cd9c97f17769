/*
 * Signs the user in to an account through the shared API client. LoginClicked checks that email
 * and password are filled in, then logs in with API version v1 when a legacy activation exists, or
 * with v2 plus a purchase receipt otherwise, where the response carries a token. On success the
 * email, password and token go to the SyncManager and the dialog closes with DialogResult true;
 * any error is shown and the dialog stays open.
 */
using Paprika.Base;
using Paprika.Billing;
using Paprika.Misc;
using Newtonsoft.Json.Linq;
using System;
using System.Windows;

namespace Paprika.Popups
{
    public partial class LoginDialog : BaseWindow
    {
        PaprikaApiClient _apiClient;
        SyncManager _syncManager;

        public LoginDialog()
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // These are fetched when the window loads, so LoginClicked depends on the window
            // having loaded first.
            _apiClient = PaprikaApiClient.SharedClient;
            _syncManager = App.CurrentApp.SyncManager;
            spinningWheel.IsSpinning = false;
        }

        async void LoginClicked(object sender, RoutedEventArgs e)
        {
            // The email is trimmed and lower-cased; the password is used exactly as typed.
            string email = emailTextBox.Text.Trim().ToLower();
            string password = passwordTextBox.Password;

            if (email.Length == 0)
            {
                MessageBox.Show("Please enter an email address.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (password.Length == 0)
            {
                MessageBox.Show("Please enter a password.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            bool success = false;
            string token = null;

            loginButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            spinningWheel.IsSpinning = true;

            try
            {
                // The legacy path counts any non-null response as success and gets no token; the
                // other path succeeds only through a token.
                if (PurchaseManager.Shared.IsLegacyActivated)
                {
                    _apiClient.SetVersion(ApiVersion.v1);
                    JObject data = await _apiClient.LoginAsync(email, password, null);
                    success = data != null;
                }
                else
                {
                    Purchase purchase = PurchaseManager.Shared.FindPurchase();
                    if (purchase == null)
                    {
                        // Throwing here routes the message to the catch below, and no request is
                        // sent.
                        throw new Exception("A purchase receipt is required.");
                    }

                    _apiClient.SetVersion(ApiVersion.v2);
                    JObject data = await _apiClient.LoginAsync(email, password, purchase);
                    // A response without a "token" field leaves token null, so the login is not
                    // completed.
                    token = (string)data["token"];
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                loginButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
                spinningWheel.IsSpinning = false;
            }

            // Either outcome finishes the login; token stays null on the legacy path.
            if (success || token != null)
            {
                MessageBox.Show("You are now logged in.", "Success", MessageBoxButton.OK);
                CompleteLogin(email, password, token);
            }
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void CompleteLogin(string email, string password, string token)
        {
            // The SyncManager receives the password along with the token, if any.
            _syncManager.LogIn(email, password, token);
            DialogResult = true;
        }
    }
}
