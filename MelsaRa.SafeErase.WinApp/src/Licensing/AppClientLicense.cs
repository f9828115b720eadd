using MelsaRa.License.ClientLib;
using MelsaRa.SafeErase.Function.Configuration;

namespace MelsaRa.SafeErase.WinApp.Licensing;

/// <summary>
/// License logic.
/// </summary>
class AppClientLicense : ClientLicense
{
	/// <inheritdoc />
	public AppClientLicense() : base(SharedGlobals.ProductID, SharedConfig.IsFortressMode, SharedConfig.IsBlueCon)
	{
	}

	/// <summary>
	/// Save the license.
	/// </summary>
	/// <param name="license">The license to save.</param>
	protected override void SaveEncryptedLicense(string license)
	{
		// The license is stored first. The single Save below writes it together with any
		// remembered user ID.
		SharedConfig.GlobalSettings.License = license;

		// make sure we remember the user's ID if they have a valid license, so that we can use the same ID to validate in Fortress Mode later
		// ignore empty values for things like TRIAL licenses
		if (!SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon)
			RememberUserID();
        // Settings are saved in every mode, including Fortress and BlueCon, where no user ID is
        // remembered.
        SharedConfig.GlobalSettings.Save();
    }

	/// <inheritdoc />
	protected override string LoadEncryptedLicense() => SharedConfig.GlobalSettings.License;

	/// <summary>
	/// Remember the current user ID from <see cref="FingerPrint.UserID"/>.
	/// </summary>
	public static void RememberUserID()
	{
		var userid = FingerPrint.UserID;
		// Empty IDs are skipped, so an ID remembered earlier is not wiped.
		if (!string.IsNullOrEmpty(userid))
			SharedConfig.GlobalSettings.LicenseUserID = userid;
	}

	/// <summary>
	/// Use the remember user ID from <see cref="SharedConfig.GlobalSettings"/>.
	/// </summary>
	public static void UseRememberedUserIDInFortressMode()
	{
		// Outside Fortress mode the stored ID is never applied.
		if (SharedConfig.IsFortressMode)
			FingerPrint.UseUserID(SharedConfig.GlobalSettings.LicenseUserID);
	}
}
