/*
 * Fills the About window with the app version and a license line when the window loads, and sets a
 * false dialog result when it is closed. The license text comes from the product-key activation
 * library if a valid key is present, else from the stored purchase record. If either lookup
 * throws, generic registered text is shown instead.
 */
using System.Windows;

using Paprika.Billing;
using Paprika.Base;
using Paprika.Utils;
using wyDay.TurboActivate;

namespace Paprika.Popups
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : BaseWindow
    {
        public AboutDialog()
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            versionLabel.Content = string.Format("Version {0}", SystemUtil.AppVersion().ToString(3));

            if (PurchaseManager.Shared.IsFullVersion)
            {
                try
                {
                    if (TurboActivate.IsProductKeyValid())
                    {
                        string name = TurboActivate.GetFeatureValue("name");
                        licenseLabel.Content = string.Format("Registered to {0}", name);
                    }
                    else
                    {
                        // Reached when the app counts as full version but no valid product key is
                        // found. Any exception from either lookup lands in the catch below and
                        // shows the generic text.
                        Purchase purchase = PurchaseManager.Shared.FindPurchase();
                        licenseLabel.Content = string.Format("Registered to {0}", purchase.Details.Name);
                    }
                }
                catch
                {
                    licenseLabel.Content = "Registered Version";
                }
            }
            else
            {
                licenseLabel.Content = "Trial Version";
            }
        }

        private void CloseClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
