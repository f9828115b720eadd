/*
 * Builds the registration wizard for a license, passing the product name, version, icon and buy
 * and home page callbacks.
 */
using MelsaRa.License.RegWizardLib.Logic;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.SafeErase.Function.Configuration;
using System;

namespace MelsaRa.SafeErase.WinApp.Licensing;

class AppRegWizard : RegWizard
{
    /// <summary>
    /// The base gets a callback that invokes updateLicenseInMainWindow when it is not null,
    /// discarding its result.
    /// </summary>
    public AppRegWizard(Func<bool> updateLicenseInMainWindow, AppClientLicense license)
		: base(new(license)
		{
			BuyNowCallback = SharedGlobals.OpenBuyNow,
			OpenHomePageCallback = SharedGlobals.OpenHomePage,
			ProductIcon = "pack://application:,,,/;component/Resources/appicon.ico",
			ProductName = SharedGlobals.ApplicationNameFull,
			ProductVersion = Product.VersionWithoutRevision
		}, () => updateLicenseInMainWindow?.Invoke())
	{
	}
}
