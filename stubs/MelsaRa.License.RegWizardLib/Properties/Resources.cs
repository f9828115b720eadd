// Stand-in for the string resources of the maker's registration wizard library
// (MelsaRa.License.RegWizardLib.Properties.Resources), which can't be had. English texts, only the
// names its callers and the stand-in use.
namespace MelsaRa.License.RegWizardLib.Properties;

/// <summary>
/// Texts of the registration wizard.
/// </summary>
public static class Resources
{
    public static string About_WindowsVersion => "Windows version";

    public static string WindowsVersion_Edition => "Edition";

    public static string WindowsVersion_Version => "Version";

    public static string WindowsVersion_OSBuild => "OS build";

    public static string WindowsVersion_Codename => "Codename";

    public static string WindowsVersion_SystemType => "System type";

    public static string Message_InvalidLicenseNoInternet_Title => "No valid licence";

    public static string Message_InvalidLicenseNoInternet_Text => "No valid licence was found. An internet connection is needed to register the licence. Please connect to the internet and start the program again.";

    /// <summary>
    /// Window title of an unregistered trial; {0} is the application title.
    /// </summary>
    public static string App_Title_UnregisteredTrial => "{0} - Unregistered trial version";

    /// <summary>
    /// Appended to the application name in Fortress mode.
    /// </summary>
    public static string ApplicationName_FortressMode => " - Fortress Mode";

    public static string RegWizard_NotAvailable_Text => "Registration is not available in this build: the licence server cannot be reached, so no licence can be entered, checked or registered.";

    public static string RegWizard_BuyNow => "Buy now";

    public static string RegWizard_HomePage => "Home page";

    public static string RegWizard_Close => "Close";

    public static string TrialBar_1Day => "1 day left in the trial. Click here to register.";

    /// <summary>
    /// {0} is the number of days left.
    /// </summary>
    public static string TrialBar_nDays => "{0} days left in the trial. Click here to register.";

    public static string TrialBar_Expired => "The trial has expired. Click here to register.";
}
