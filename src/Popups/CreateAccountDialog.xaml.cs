/*
 * Checks a new account's email and password, registers the account through the shared API client,
 * and on success logs the app's sync manager in with the same credentials before closing with
 * DialogResult true. WindowLoaded has to run first, because it picks up the client and sync
 * manager that the click handlers use. Legacy activation decides which API version is used and
 * whether a purchase receipt is sent.
 */
using Paprika.Base;
using Paprika.Billing;
using Paprika.Misc;
using Newtonsoft.Json.Linq;
using System;
using System.Windows;

namespace Paprika.Popups
{
    /// <summary>
    /// Registers a cloud account and logs in with it, as the create-account panel of the settings
    /// window does.
    /// </summary>
    public partial class CreateAccountDialog : BaseWindow
    {
        PaprikaApiClient _apiClient;
        SyncManager _syncManager;

        public CreateAccountDialog()
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            _apiClient = PaprikaApiClient.SharedClient;
            _syncManager = App.CurrentApp.SyncManager;
            spinningWheel.IsSpinning = false;
        }

        async void CreateAccountClicked(object sender, RoutedEventArgs e)
        {
            // Addresses are normalised as for logging in, so both paths send the same address.
            string email = emailTextBox.Text.Trim().ToLower();
            string emailConfirm = confirmEmailTextBox.Text.Trim().ToLower();
            string password = passwordTextBox.Password;
            string passwordConfirm = confirmPasswordTextBox.Password;

            // The checks run in this order and stop at the first failure. An empty password is
            // reported before a short one, and mismatches are reported only after both lengths
            // pass.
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

            // "abcde" (5 characters) is refused, and "abcdef" (6 characters) passes.
            if (password.Length < 6)
            {
                MessageBox.Show("Passwords must be at least six characters.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The comparison is ordinal and case-sensitive. Passwords are not trimmed, unlike the
            // emails.
            if (!password.Equals(passwordConfirm))
            {
                MessageBox.Show("Passwords do not match.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!email.Equals(emailConfirm))
            {
                MessageBox.Show("Emails do not match.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            bool success = false;
            string token = null;

            // The buttons stay disabled while the request runs, so no second registration can
            // start. The finally block re-enables them on every path.
            createButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            spinningWheel.IsSpinning = true;

            try
            {
                // Legacy activation registers with API v1 and no receipt, and any non-null reply
                // counts as success. Otherwise v2 needs a purchase receipt, and success means a
                // token came back.
                if (PurchaseManager.Shared.IsLegacyActivated)
                {
                    _apiClient.SetVersion(ApiVersion.v1);
                    JObject data = await _apiClient.RegisterAccountAsync(email, password, null);
                    success = data != null;
                }
                else
                {
                    Purchase purchase = PurchaseManager.Shared.FindPurchase();
                    if (purchase == null)
                    {
                        // Thrown here so that a missing receipt is shown in the same error box as
                        // a failed request.
                        throw new Exception("A purchase receipt is required.");
                    }

                    _apiClient.SetVersion(ApiVersion.v2);
                    JObject data = await _apiClient.RegisterAccountAsync(email, password, purchase);
                    // If the reply has no token key, this yields null, so no login follows.
                    token = (string)data["token"];
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                createButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
                spinningWheel.IsSpinning = false;
            }

            // This is also reached after an error, but both values are still unset then, so only a
            // completed registration logs in.
            if (success || token != null)
            {
                MessageBox.Show("Your account has been created.", "Thank You", MessageBoxButton.OK);
                CompleteLogin(email, password, token);
            }
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void CompleteLogin(string email, string password, string token)
        {
            // On the legacy path the token is null, so only the email and password identify the
            // account.
            _syncManager.LogIn(email, password, token);
            DialogResult = true;
        }
    }
}
