/*
 * Opens the registration wizard as a modal dialog and routes its license callbacks to a
 * LicenseWrapper supplied by the caller. LaunchRegWizard stores that wrapper and a main-window
 * refresh delegate in fields before building the wizard, because the private callbacks read those
 * fields whenever the wizard invokes them. Closing the wizard runs the refresh delegate.
 */
using MelsaRa.License.RegWizardLib.Logic;
using MelsaRa.License.SharedLib;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.UI.Support.Icons;

namespace MelsaRa.SafeErase.WinApp.Licensing
{
    public class RegWizardWrapper
    {
        LicenseWrapper License;
        private System.Func<bool> UpdateLicenseInMainWindow;
        public void LaunchRegWizard(System.Func<bool> updateLicenseInMainWindow, LicenseWrapper license)
        {
            this.UpdateLicenseInMainWindow = updateLicenseInMainWindow;
            License = license;

            RegWizardInfo hasLicenses = new RegWizardInfo
            {
                GetLicenseCallback = GetLicense,
                CheckLicenseCallback = CheckLicenseEntered,
                RegisterLicenseCallback = RegisterLicenseEntered,
                BuyNowCallback = SharedGlobals.OpenBuyNow,
                ProductImage = ImageConvert.PathToIconSource("pack://application:,,,/;component/Resources/appicon.ico", new System.Drawing.Size(48, 48)),
                ProductName = SharedGlobals.ApplicationNameFull,
                ProductVersion = Product.VersionWithoutRevision
            };

            RegWizard regWiz = new RegWizard
            {
                RegWizardInfo = hasLicenses,
                CloseCallback = CloseControl
            };

            // ShowDialog blocks until the wizard closes, so the fields set above serve the whole
            // dialog; a later launch overwrites them.
            regWiz.ShowDialog();
        }
        private void CloseControl()
        {
            UpdateLicenseInMainWindow?.Invoke();
        }
        private MelsaRa.License.ClientLib.ClientLicense GetLicense()
        {
            return License;
        }
        private OOLicenseResult CheckLicenseEntered(string license)
        {
            // With no wrapper passed, this returns null instead of throwing, and the same guard
            // turns registration into a no-op.
            return License?.CheckLicenseEntered(license);
        }
        private void RegisterLicenseEntered(string license, string email)
        {
            License?.RegisterLicenseEntered(license, email);
        }
    }
}
