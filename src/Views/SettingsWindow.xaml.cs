/*
 * Shows the application settings dialog: it copies stored settings into the tab controls when the
 * window loads, and writes them back, raising a change message for each edited value, when the
 * user saves. The cloud-sync tab swaps between four sub-panels (disabled, login, create account,
 * sync status) according to the purchase state and the login state. Login and registration call
 * the API client, picking the API version from the purchase state, and then hand the credentials
 * to the shared sync manager. While the window is loaded it subscribes to sync messages so the
 * sync button, spinner and status labels follow a sync that may be started elsewhere.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Telerik.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json.Linq;
using Paprika.Billing;
using Paprika.Controls;
using Paprika.Misc;
using Paprika.Popups;
using Paprika.Properties;
using Paprika.Utils;

namespace Paprika.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Records which sync sub-panel ShowSyncPanel last made visible, so UpdateButtons can
        /// decide whether Save and Cancel apply on the cloud-sync tab.
        /// </summary>
        private SyncPanel _currentSyncPanel;
        private PaprikaApiClient _apiClient;
        private SyncManager _syncManager;

        /// <summary>
        /// Callers can set this before the window loads to choose the opening tab; ControlLoaded
        /// applies it as its last step, and it defaults to General.
        /// </summary>
        public SettingsPanel InitialPanel { get; set; }

        /// <summary>
        /// Maps straight between the tab index and the enum value, so the tab order in the markup
        /// has to match the order of the SettingsPanel values.
        /// </summary>
        public SettingsPanel CurrentPanel
        {
            get { return (SettingsPanel)tabControl.SelectedIndex; }
            set { tabControl.SelectedIndex = (int)value; }
        }

        public SettingsWindow()
        {
            InitializeComponent();

            _apiClient = PaprikaApiClient.SharedClient;
            _syncManager = App.CurrentApp.SyncManager;

            InitialPanel = SettingsPanel.General;

            // Populating controls is done on Loaded rather than here because the sync subscription
            // must be paired with the Unregister in ControlUnloaded.
            Loaded += ControlLoaded;
            Unloaded += ControlUnloaded;
        }

        #region Events

        private void ControlLoaded(object sender, RoutedEventArgs e)
        {
            // General
            DefaultUrlTextBox.Text = Settings.Default.DefaultUrl;
            // Yes/no combo boxes are filled via BoolToIndex, so the first item must mean true and
            // the second false, matching IndexToBool in SaveSettings.
            DisableBrowserPluginsComboBox.SelectedIndex = BoolToIndex(Settings.Default.DisableBrowserPlugins);

            // Advanced
            DefaultEmailTextBox.Text = Settings.Default.DefaultEmail;
            FromEmailTextBox.Text = Settings.Default.FromEmailAddress;
            FontSizeComboBox.SelectedValue = Settings.Default.FontSize;
            AlphabetizeCategoriesComboBox.SelectedIndex = BoolToIndex(Settings.Default.AlphabetizeCategories);
            ShowImagePlaceholderComboBox.SelectedIndex = BoolToIndex(Settings.Default.ShowRecipeImagePlaceholder);
            GroceryListAislesComboBox.SelectedIndex = BoolToIndex(Settings.Default.GroceryListAisles);
            GroceryListConsolidationComboBox.SelectedIndex = BoolToIndex(Settings.Default.GroceryListConsolidation);
            WeekStartDayComboBox.SelectedIndex = Settings.Default.WeekStartDay;

            // Sync
            SyncUpdateComboBox.SelectedValue = Settings.Default.SyncUpdate;
            SyncEmailLabel.Content = Settings.Default.AccountEmail;

            // SMTP
            smtpServerTextBox.Text = Settings.Default.SmtpServer;
            smtpUsernameTextBox.Text = Settings.Default.SmtpUsername;
            // The stored SMTP password is kept encrypted; SaveSettings encrypts it again with
            // StringUtil.Encrypt before writing.
            smtpPasswordTextBox.Password = StringUtil.Decrypt(Settings.Default.SmtpPassword);
            smtpUseSslComboBox.SelectedIndex = BoolToIndex(Settings.Default.SmtpUseSsl);

            int port = Settings.Default.SmtpPort;
            // A stored port of zero or less leaves the box empty; SaveSettings then parses the
            // empty text as 0 and, because it matches the stored 0, skips port validation.
            if (port > 0)
            {
                smtpPortTextBox.Text = port.ToString();
            }

            // Spinners
            loginSpinningWheel.IsSpinning = false;
            accountSpinningWheel.IsSpinning = false;
            syncSpinningWheel.IsSpinning = false;

            UpdateSyncLabels();
            Messenger.Default.Register<SyncMessage>(this, SyncMessageReceived);
            // Reads the manager's current state so a sync already in progress when the window
            // opens still shows as running.
            SetSyncing(_syncManager.IsRunning);

            // Without the full version the sync tab only shows the disabled panel; otherwise it
            // shows status if already logged in, or the login form.
            if (PurchaseManager.Shared.IsFullVersion)
            {
                ShowSyncPanel(_syncManager.IsLoggedIn ? SyncPanel.SyncStatus : SyncPanel.Login);
            }
            else
            {
                ShowSyncPanel(SyncPanel.Disabled);
            }

            // Selecting the tab last means the sync sub-panel is already set when the Save and
            // Cancel visibility is worked out for this tab.
            CurrentPanel = InitialPanel;
        }

        /// <summary>
        /// Removes the sync message subscription taken out in ControlLoaded.
        /// </summary>
        private void ControlUnloaded(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Unregister<SyncMessage>(this, SyncMessageReceived);
        }

        private void SaveClicked(object sender, RoutedEventArgs e)
        {
            SaveSettings();
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void LoginClicked(object sender, RoutedEventArgs e)
        {
            // The email is trimmed and lower-cased before use, while the password is passed
            // exactly as typed.
            string email = LoginEmailTextBox.Text.Trim().ToLower();
            string password = LoginPasswordTextBox.Password;

            if (email.Length == 0)
            {
                MessageBox.Show("Please enter an email address.", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (password.Length == 0)
            {
                MessageBox.Show("Please enter a password.", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            bool success = false;
            string token = null;

            // The button stays disabled during the await so a second click cannot start a parallel
            // login; the finally block re-enables it on every path.
            loginButton.IsEnabled = false;
            loginSpinningWheel.IsSpinning = true;

            try
            {
                // Legacy activations log in through API v1 with no receipt and count any non-null
                // response as success; other installs need a purchase receipt, use v2, and succeed
                // only when the response carries a token.
                if (PurchaseManager.Shared.IsLegacyActivated)
                {
                    _apiClient.SetVersion(ApiVersion.v1);
                    JObject response = await _apiClient.LoginAsync(email, password, null);
                    success = response != null;
                }
                else
                {
                    Purchase purchase = PurchaseManager.Shared.FindPurchase();
                    if (purchase == null)
                    {
                        throw new Exception("A purchase receipt is required.");
                    }

                    _apiClient.SetVersion(ApiVersion.v2);
                    JObject response = await _apiClient.LoginAsync(email, password, purchase);
                    token = (string)response["token"];
                }
            }
            catch (Exception ex)
            {
                // Failures, including the missing-receipt exception thrown above, are reported to
                // the user and leave success false and token null, so no login happens.
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                loginButton.IsEnabled = true;
                loginSpinningWheel.IsSpinning = false;
            }

            // Runs after the finally block, so the controls are already re-enabled when the panel
            // switches to sync status.
            if (success || token != null)
            {
                CompleteLogin(email, password, token);
            }
        }

        private void LogoutClicked(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("Are you sure you want to log out?", "Logout",
                                                  MessageBoxButton.OKCancel, MessageBoxImage.Question);
            // Only OK logs out; the panel then returns to the login form, while the stored account
            // email label keeps its old text until the next login.
            if (result == MessageBoxResult.OK)
            {
                _syncManager.LogOut();
                ShowSyncPanel(SyncPanel.Login);
                MessageBox.Show("You have successfully logged out.", "Logged Out",
                                MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async void SyncNowClicked(object sender, RoutedEventArgs e)
        {
            // The button state and spinner are not set here; they follow the Started and Finished
            // messages the sync raises.
            await _syncManager.RunSyncAsync(true, true);
        }

        private void CancelAccountClicked(object sender, RoutedEventArgs e)
        {
            ShowSyncPanel(SyncPanel.Login);
        }

        private void CreateAccountClicked(object sender, RoutedEventArgs e)
        {
            ShowSyncPanel(SyncPanel.CreateAccount);
        }

        private async void SubmitAccountClicked(object sender, RoutedEventArgs e)
        {
            string email = AccountEmailTextBox.Text.Trim().ToLower();
            string emailConfirm = AccountConfirmEmailTextBox.Text.Trim().ToLower();
            string password = AccountPasswordTextBox.Password;
            string passwordConfirm = AccountConfirmPasswordTextBox.Password;

            if (email.Length == 0)
            {
                MessageBox.Show("Please enter an email address.", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (password.Length == 0)
            {
                MessageBox.Show("Please enter a password.", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (password.Length < 6)
            {
                MessageBox.Show("Passwords must be at least six characters.", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!password.Equals(passwordConfirm))
            {
                MessageBox.Show("Passwords do not match.", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!email.Equals(emailConfirm))
            {
                MessageBox.Show("Emails do not match.", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            bool success = false;
            string token = null;

            submitAccountButton.IsEnabled = false;
            cancelAccountButton.IsEnabled = false;
            accountSpinningWheel.IsSpinning = true;

            try
            {
                // Same version choice as LoginClicked: legacy activations register through v1 with
                // no receipt, others need a receipt and get a token through v2.
                if (PurchaseManager.Shared.IsLegacyActivated)
                {
                    _apiClient.SetVersion(ApiVersion.v1);
                    JObject response = await _apiClient.RegisterAccountAsync(email, password, null);
                    success = response != null;
                }
                else
                {
                    Purchase purchase = PurchaseManager.Shared.FindPurchase();
                    if (purchase == null)
                    {
                        throw new Exception("A purchase receipt is required.");
                    }

                    _apiClient.SetVersion(ApiVersion.v2);
                    JObject response = await _apiClient.RegisterAccountAsync(email, password, purchase);
                    token = (string)response["token"];
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                submitAccountButton.IsEnabled = true;
                cancelAccountButton.IsEnabled = true;
                accountSpinningWheel.IsSpinning = false;
            }

            // A successful registration also logs the user in, so the sync status panel shows
            // before the confirmation box.
            if (success || token != null)
            {
                CompleteLogin(email, password, token);
                MessageBox.Show("Your account has been created.", "Thank You", MessageBoxButton.OK);
            }
        }

        private void ForgotPasswordClicked(object sender, RoutedEventArgs e)
        {
            Paprika.Utils.SystemUtil.OpenURL("http://www.recipes.example/account/forgot_password/");
        }

        private void ActivateClicked(object sender, RoutedEventArgs e)
        {
            Window owner = Window.GetWindow(this);

            // SaveSettings closes this window when the settings are valid, so the dialog is owned
            // by this window's owner rather than by this window.
            ActivationDialog dialog = new ActivationDialog(false, false);
            dialog.Owner = owner.Owner;

            SaveSettings();

            dialog.ShowDialog();
        }

        private void TabControlSelectionChanged(object sender, RadSelectionChangedEventArgs e)
        {
            UpdateButtons();
        }

        /// <summary>
        /// Only Started and Finished are handled; the labels refresh on Finished because they read
        /// LastSyncedDate and SyncError from settings.
        /// </summary>
        private void SyncMessageReceived(SyncMessage message)
        {
            if (message.State == SyncState.Started)
            {
                SetSyncing(true);
            }
            else if (message.State == SyncState.Finished)
            {
                UpdateSyncLabels();
                SetSyncing(false);
            }
        }

        #endregion

        #region Helpers

        private int BoolToIndex(bool value)
        {
            return value ? 0 : 1;
        }

        /// <summary>
        /// Any index other than 0 gives false, including -1 when nothing is selected.
        /// </summary>
        private bool IndexToBool(int index)
        {
            return index == 0;
        }

        /// <summary>
        /// Exactly one of the four sync sub-panels is visible afterwards; the others are collapsed
        /// so they take no layout space.
        /// </summary>
        private void ShowSyncPanel(SyncPanel panel)
        {
            disabledSyncPanel.Visibility = panel == SyncPanel.Disabled ? Visibility.Visible : Visibility.Collapsed;
            syncStatusPanel.Visibility = panel == SyncPanel.SyncStatus ? Visibility.Visible : Visibility.Collapsed;
            loginPanel.Visibility = panel == SyncPanel.Login ? Visibility.Visible : Visibility.Collapsed;
            createAccountPanel.Visibility = panel == SyncPanel.CreateAccount ? Visibility.Visible : Visibility.Collapsed;

            _currentSyncPanel = panel;

            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // Save and Cancel are hidden on the cloud-sync tab unless the sync status panel is
            // showing, so the login, create-account and disabled panels show only their own
            // buttons.
            bool visible = (CurrentPanel != SettingsPanel.CloudSync || _currentSyncPanel == SyncPanel.SyncStatus);
            saveButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            cancelButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateSyncLabels()
        {
            // last synced message
            string lastSyncedString = Settings.Default.LastSyncedDate;
            if (!string.IsNullOrEmpty(lastSyncedString))
            {
                DateTime lastSynced = DateUtil.FromString(lastSyncedString);
                LastSyncedLabel.Content = lastSynced.ToLongDateString();
            }
            else
            {
                LastSyncedLabel.Content = "Never";
            }

            // sync status message
            string syncError = Settings.Default.SyncError;
            // An empty or missing stored error is shown as "Success".
            SyncStatusLabel.Content = !string.IsNullOrEmpty(syncError) ? syncError : "Success";
        }

        private void SetSyncing(bool syncing)
        {
            syncNowButton.IsEnabled = !syncing;
            syncNowButton.Content = syncing ? "Syncing..." : "Sync Now";
            syncSpinningWheel.IsSpinning = syncing;
        }

        /// <summary>
        /// Port validation runs before any setting is written, so an invalid port shows an error
        /// and returns with nothing changed and the window still open. When the text does not
        /// parse, port is 0: with a stored port of 587 that counts as a change and is rejected,
        /// while with a stored 0 it is not a change and the check is skipped.
        /// </summary>
        private void SaveSettings()
        {
            int port;
            bool isInt = int.TryParse(smtpPortTextBox.Text, out port);
            bool portWasChanged = Settings.Default.SmtpPort != port;
            // The check is a case-sensitive substring match on the server name, so only names
            // containing those exact lower-case words trigger the port 465 rule.
            bool isGoogle = smtpServerTextBox.Text.Contains("google") || smtpServerTextBox.Text.Contains("gmail");

            if (portWasChanged)
            {
                if (isInt && port > 0)
                {
                    if (port == 465 && isGoogle)
                    {
                        MessageBox.Show("SMTP port 465 is not supported with Google Mail. For SSL please use port 587 instead.", "Error",
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // The port is written only when it differs from the stored value and passed
                    // the checks above.
                    UpdateSetting("SmtpPort", port);
                }
                else
                {
                    MessageBox.Show("Invalid SMTP port.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // General
            UpdateSetting("DefaultUrl", DefaultUrlTextBox.Text);
            UpdateSetting("DisableBrowserPlugins", IndexToBool(DisableBrowserPluginsComboBox.SelectedIndex));

            // Advanced
            UpdateSetting("DefaultEmail", DefaultEmailTextBox.Text);
            UpdateSetting("FromEmailAddress", FromEmailTextBox.Text);
            UpdateSetting("FontSize", FontSizeComboBox.SelectedValue);
            UpdateSetting("AlphabetizeCategories", IndexToBool(AlphabetizeCategoriesComboBox.SelectedIndex));
            UpdateSetting("ShowRecipeImagePlaceholder", IndexToBool(ShowImagePlaceholderComboBox.SelectedIndex));
            UpdateSetting("GroceryListAisles", IndexToBool(GroceryListAislesComboBox.SelectedIndex));
            UpdateSetting("GroceryListConsolidation", IndexToBool(GroceryListConsolidationComboBox.SelectedIndex));
            UpdateSetting("WeekStartDay", WeekStartDayComboBox.SelectedIndex);

            // Sync
            UpdateSetting("SyncUpdate", SyncUpdateComboBox.SelectedValue);

            // SMTP
            UpdateSetting("SmtpServer", smtpServerTextBox.Text);
            UpdateSetting("SmtpUsername", smtpUsernameTextBox.Text);
            // The password is encrypted before UpdateSetting compares it with the stored value, so
            // the comparison is between encrypted forms.
            UpdateSetting("SmtpPassword", StringUtil.Encrypt(smtpPasswordTextBox.Password));
            UpdateSetting("SmtpUseSsl", IndexToBool(smtpUseSslComboBox.SelectedIndex));

            // Values set through UpdateSetting stay in memory until this call persists them;
            // change messages have already been sent by then.
            Settings.Default.Save();

            // let's go
            Close();
        }

        /// <summary>
        /// Writes a value and notifies listeners only when it differs from the current one, using
        /// object.Equals so boxed values compare by value. The message is sent with the setting
        /// name as its token, so only receivers registered for that name get it.
        /// </summary>
        private void UpdateSetting(string name, object newValue)
        {
            object oldValue = Settings.Default[name];
            if (!Equals(oldValue, newValue))
            {
                Settings.Default[name] = newValue;
                Messenger.Default.Send(new SettingChangedMessage(name), name);
            }
        }

        /// <summary>
        /// Hands the credentials and token to the sync manager (token is null on the legacy path),
        /// then shows the email and switches to the sync status panel.
        /// </summary>
        private void CompleteLogin(string email, string password, string token)
        {
            _syncManager.LogIn(email, password, token);
            SyncEmailLabel.Content = email;
            ShowSyncPanel(SyncPanel.SyncStatus);
        }

        #endregion
    }
}
