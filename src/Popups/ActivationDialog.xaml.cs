/*
 * Runs a multi-step licence activation dialog in which exactly one of five panels is visible at a
 * time. UpdateView records the current step in _currentView and sets panel visibility and the
 * labels of the two footer buttons. The left and right button handlers read _currentView to decide
 * whether a click goes back, goes forward, submits or closes. On the product key step, the trimmed
 * key is sent with this device's identity to the API client. The returned data and signature
 * become a Purchase, and the dialog moves to the Activated step only if PurchaseManager accepts
 * it. The two constructor flags choose an explanatory message that is shown when the window loads.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Telerik.Windows.Controls.Input;

using Paprika.Base;
using Paprika.Billing;
using Paprika.Misc;
using Paprika.Utils;

namespace Paprika.Popups
{
    /// <summary>
    /// Interaction logic for ActivationDialog.xaml
    /// </summary>
    public partial class ActivationDialog : BaseWindow
    {
        /// <summary>
        /// The steps of the dialog. Each one maps to a single panel in UpdateView and to a fixed
        /// pair of button labels.
        /// </summary>
        private enum View
        {
            Activation,
            ProductKey,
            Activated,
            CloudSync,
            OtherDevices
        }

        /// <summary>
        /// The step being shown. It is assigned only in UpdateView, and both footer button handlers
        /// branch on it.
        /// </summary>
        private View _currentView;

        public bool SyncUnavailable { get; set; }
        public bool RecipeLimit { get; set; }

        /// <summary>
        /// The flags take effect only in WindowLoaded. If both are true, only the sync message is
        /// shown, because the checks there form an if/else chain.
        /// </summary>
        public ActivationDialog(bool syncUnavailable = false, bool recipeLimit = false) : base()
        {
            this.InitializeComponent();

            SyncUnavailable = syncUnavailable;
            RecipeLimit = recipeLimit;
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Every opening starts on the Activation step, so the left button is hidden and the
            // right button reads "Close".
            UpdateView(View.Activation);
            // The spinner stays off until a product key is submitted.
            spinningWheel.IsSpinning = false;

            if (SyncUnavailable)
            {
                ErrorText.Text = @"Paprika Cloud Sync is not available in the free version of Paprika.";
                ErrorText.Visibility = Visibility.Visible;
            }
            else if (RecipeLimit)
            {
                ErrorText.Text = @"You have reached the recipe limit for the free version of Paprika.";
                ErrorText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Back navigation goes ProductKey to Activation, CloudSync to Activated, and OtherDevices
        /// to CloudSync. Activation and Activated need no branch because UpdateView hides the left
        /// button on those steps.
        /// </summary>
        private void LeftButtonClicked(object sender, RoutedEventArgs e)
        {
            if (_currentView == View.ProductKey)
            {
                UpdateView(View.Activation);
            }
            else if (_currentView == View.CloudSync)
            {
                UpdateView(View.Activated);
            }
            else if (_currentView == View.OtherDevices)
            {
                UpdateView(View.CloudSync);
            }
        }

        /// <summary>
        /// Forward navigation: Activation closes the dialog, ProductKey submits the key, Activated
        /// goes to CloudSync, CloudSync goes to OtherDevices, and OtherDevices closes.
        /// </summary>
        private void RightButtonClicked(object sender, RoutedEventArgs e)
        {
            if (_currentView == View.Activation)
            {
                Close();
            }
            else if (_currentView == View.ProductKey)
            {
                // SubmitProductKey is async void, so this handler returns before the request
                // finishes. The step changes later, and only if activation succeeds.
                SubmitProductKey();
            }
            else if (_currentView == View.Activated)
            {
                UpdateView(View.CloudSync);
            }
            else if (_currentView == View.CloudSync)
            {
                UpdateView(View.OtherDevices);
            }
            else if (_currentView == View.OtherDevices)
            {
                Close();
            }
        }

        private void BuyClicked(object sender, RoutedEventArgs e)
        {
            SystemUtil.OpenURL("http://www.recipe-app.example/buy/windows/");
        }

        private void ActivateClicked(object sender, RoutedEventArgs e)
        {
            UpdateView(View.ProductKey);
        }

        private void AndroidClicked(object sender, RoutedEventArgs e)
        {
            SystemUtil.OpenURL("http://www.recipe-app.example/buy/android/");
        }

        private void iOSClicked(object sender, RoutedEventArgs e)
        {
            SystemUtil.OpenURL("http://www.recipe-app.example/buy/ios/");
        }

        /// <summary>
        /// ShowDialog returns a nullable bool. Only an explicit true moves the wizard to
        /// OtherDevices; a cancel or a plain close leaves the current step unchanged.
        /// </summary>
        private void CreateAccountClicked(object sender, RoutedEventArgs e)
        {
            var dialog = new CreateAccountDialog();
            dialog.Owner = this;

            var updated = dialog.ShowDialog();
            if (updated == true)
            {
                UpdateView(View.OtherDevices);
            }
        }

        private void LoginClicked(object sender, RoutedEventArgs e)
        {
            var dialog = new LoginDialog();
            dialog.Owner = this;

            var updated = dialog.ShowDialog();
            if (updated == true)
            {
                UpdateView(View.OtherDevices);
            }
        }

        /// <summary>
        /// Sends the key, verifies the signed response locally through PurchaseManager, and only
        /// then advances to the Activated step and reports statistics.
        /// </summary>
        private async void SubmitProductKey()
        {
            var productKey = productKeyTextBox.Text.Trim();

            // Disabling the right button blocks a second submit while the request is in flight.
            // The finally block re-enables it on success and on failure alike, including after the
            // return inside catch.
            rightButton.IsEnabled = false;
            spinningWheel.IsSpinning = true;

            JObject result = null;
            try
            {
                // The install id, machine name and OS version string are sent with the key as the
                // device's identity.
                string installUID = Computer.GetInstallUid();
                string deviceName = Environment.MachineName;
                string deviceModel = Environment.OSVersion.ToString();

                result = await PaprikaApiClient.SharedClient.ActivateLicenseAsync(productKey, installUID, deviceName, deviceModel, PurchaseManager.WINDOWS_VERSION);
            }
            catch (Exception e)
            {
                // Any exception from the request is shown to the user and ends the attempt. The
                // view stays on ProductKey, so the user can edit the key and try again.
                MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally
            {
                rightButton.IsEnabled = true;
                spinningWheel.IsSpinning = false;
            }

            // The response's "data" and "signature" strings go into the Purchase unchanged, and
            // checking them is left to ProcessPurchase.
            string jsonString = (string)result["data"];
            string signature = (string)result["signature"];

            var purchase = new Purchase()
            {
                Data = jsonString,
                Signature = signature
            };

            // When the purchase is rejected, an error is shown and the dialog stays on the product
            // key step.
            if (!PurchaseManager.Shared.ProcessPurchase(purchase))
            {
                MessageBox.Show("Unable to verify license.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The Activated panel appears before the statistics call is awaited, so the view
            // change does not wait on that request.
            UpdateView(View.Activated);
            await StatisticsManager.SubmitStatisticsAsync(true);
        }

        /// <summary>
        /// All five panels are set on every call, so exactly one is visible whatever the previous
        /// step was.
        /// </summary>
        private void UpdateView(View view)
        {
            _currentView = view;

            activationPanel.Visibility = (view == View.Activation) ? Visibility.Visible : Visibility.Collapsed;
            productKeyPanel.Visibility = (view == View.ProductKey) ? Visibility.Visible : Visibility.Collapsed;
            activatedPanel.Visibility = (view == View.Activated) ? Visibility.Visible : Visibility.Collapsed;
            cloudSyncPanel.Visibility = (view == View.CloudSync) ? Visibility.Visible : Visibility.Collapsed;
            otherDevicesPanel.Visibility = (view == View.OtherDevices) ? Visibility.Visible : Visibility.Collapsed;

            // A null label hides a button. For example, Activation shows no left button and
            // "Close" on the right.
            if (_currentView == View.Activation)
            {
                SetLeftButton(null);
                SetRightButton("Close");
            }
            else if (_currentView == View.ProductKey)
            {
                SetLeftButton("Back");
                SetRightButton("Next");
            }
            else if (_currentView == View.Activated)
            {
                SetLeftButton(null);
                SetRightButton("Next");
            }
            else if (_currentView == View.CloudSync)
            {
                SetLeftButton("Back");
                SetRightButton("Next");
            }
            else if (_currentView == View.OtherDevices)
            {
                SetLeftButton("Back");
                SetRightButton("Done");
            }
        }

        private void SetLeftButton(string label)
        {
            SetButton(leftButton, label);
        }

        private void SetRightButton(string label)
        {
            SetButton(rightButton, label);
        }

        /// <summary>
        /// A null or empty label hides the button. It uses Hidden rather than Collapsed, so the
        /// button keeps its layout space and the other button does not shift. When hidden, the
        /// button's old Content is left in place.
        /// </summary>
        private void SetButton(Button button, string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                button.Visibility = Visibility.Hidden;
            }
            else
            {
                button.Visibility = Visibility.Visible;
                button.Content = label;
            }
        }
    }
}
