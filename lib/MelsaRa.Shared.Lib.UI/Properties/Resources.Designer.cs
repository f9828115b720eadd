// The strongly typed access to Properties/Resources.resx, in the form the resource generator
// writes it (kept in source because the WPF markup pass does not see a generated file).
using System.Globalization;
#nullable enable
using System.Resources;

namespace MelsaRa.Shared.Lib.UI.Properties;

public class Resources
{
    private static ResourceManager? resourceMan;

    public static ResourceManager ResourceManager =>
        resourceMan ??= new ResourceManager("MelsaRa.Shared.Lib.UI.Properties.Resources", typeof(Resources).Assembly);

    public static CultureInfo? Culture { get; set; }

    public static string About_Copyright_Proprietary => ResourceManager.GetString("About_Copyright_Proprietary", Culture) ?? string.Empty;

    public static string LanguageUsed_Default => ResourceManager.GetString("LanguageUsed_Default", Culture) ?? string.Empty;

    public static string Button_Yes => ResourceManager.GetString("Button_Yes", Culture) ?? string.Empty;

    public static string Button_No => ResourceManager.GetString("Button_No", Culture) ?? string.Empty;

    public static string Button_OK => ResourceManager.GetString("Button_OK", Culture) ?? string.Empty;

    public static string Button_Cancel => ResourceManager.GetString("Button_Cancel", Culture) ?? string.Empty;

    public static string Button_Close => ResourceManager.GetString("Button_Close", Culture) ?? string.Empty;

    public static string Button_Back => ResourceManager.GetString("Button_Back", Culture) ?? string.Empty;

    public static string Button_Next => ResourceManager.GetString("Button_Next", Culture) ?? string.Empty;

    public static string EnableLogging => ResourceManager.GetString("EnableLogging", Culture) ?? string.Empty;

    public static string Error_Title => ResourceManager.GetString("Error_Title", Culture) ?? string.Empty;

    public static string About_Title => ResourceManager.GetString("About_Title", Culture) ?? string.Empty;

    public static string About_Version => ResourceManager.GetString("About_Version", Culture) ?? string.Empty;

    public static string About_License => ResourceManager.GetString("About_License", Culture) ?? string.Empty;

    public static string About_SerialNo => ResourceManager.GetString("About_SerialNo", Culture) ?? string.Empty;

    public static string About_LicenseEnd => ResourceManager.GetString("About_LicenseEnd", Culture) ?? string.Empty;

    public static string About_Status_Installed => ResourceManager.GetString("About_Status_Installed", Culture) ?? string.Empty;

    public static string About_Status_Portable => ResourceManager.GetString("About_Status_Portable", Culture) ?? string.Empty;

    public static string About_Status_FortressMode => ResourceManager.GetString("About_Status_FortressMode", Culture) ?? string.Empty;

    public static string About_Status_BlueConItem => ResourceManager.GetString("About_Status_BlueConItem", Culture) ?? string.Empty;

    public static string About_License_Ok => ResourceManager.GetString("About_License_Ok", Culture) ?? string.Empty;

    public static string About_License_NotLicensed => ResourceManager.GetString("About_License_NotLicensed", Culture) ?? string.Empty;

    public static string About_License_InvalidState => ResourceManager.GetString("About_License_InvalidState", Culture) ?? string.Empty;

    public static string About_License_Superseded => ResourceManager.GetString("About_License_Superseded", Culture) ?? string.Empty;

    public static string About_License_PartOfBlueCon => ResourceManager.GetString("About_License_PartOfBlueCon", Culture) ?? string.Empty;

    public static string About_UpdateAvailable => ResourceManager.GetString("About_UpdateAvailable", Culture) ?? string.Empty;

    public static string About_CheckUpdate => ResourceManager.GetString("About_CheckUpdate", Culture) ?? string.Empty;

    public static string About_EnterLicense => ResourceManager.GetString("About_EnterLicense", Culture) ?? string.Empty;

    public static string About_RevokeLicense => ResourceManager.GetString("About_RevokeLicense", Culture) ?? string.Empty;

    public static string About_RevokeLicense_Confirm => ResourceManager.GetString("About_RevokeLicense_Confirm", Culture) ?? string.Empty;

    public static string About_HomePage => ResourceManager.GetString("About_HomePage", Culture) ?? string.Empty;

    public static string About_CopySupportText => ResourceManager.GetString("About_CopySupportText", Culture) ?? string.Empty;

    public static string About_ShowEULA => ResourceManager.GetString("About_ShowEULA", Culture) ?? string.Empty;

    public static string EULA_Title => ResourceManager.GetString("EULA_Title", Culture) ?? string.Empty;

    public static string EULA_NotFound => ResourceManager.GetString("EULA_NotFound", Culture) ?? string.Empty;

    public static string NotAvailableInTrial_Title => ResourceManager.GetString("NotAvailableInTrial_Title", Culture) ?? string.Empty;

    public static string NotAvailableInTrial_Text => ResourceManager.GetString("NotAvailableInTrial_Text", Culture) ?? string.Empty;

    public static string NotAvailableInTrial_BuyNow => ResourceManager.GetString("NotAvailableInTrial_BuyNow", Culture) ?? string.Empty;

    public static string Settings_Title => ResourceManager.GetString("Settings_Title", Culture) ?? string.Empty;

    public static string Settings_General => ResourceManager.GetString("Settings_General", Culture) ?? string.Empty;

    public static string Settings_Language => ResourceManager.GetString("Settings_Language", Culture) ?? string.Empty;

    public static string Settings_ViewMode => ResourceManager.GetString("Settings_ViewMode", Culture) ?? string.Empty;

    public static string Settings_ViewMode_System => ResourceManager.GetString("Settings_ViewMode_System", Culture) ?? string.Empty;

    public static string Settings_ViewMode_Light => ResourceManager.GetString("Settings_ViewMode_Light", Culture) ?? string.Empty;

    public static string Settings_ViewMode_Dark => ResourceManager.GetString("Settings_ViewMode_Dark", Culture) ?? string.Empty;

    public static string Settings_Help => ResourceManager.GetString("Settings_Help", Culture) ?? string.Empty;

    public static string Navigation_About => ResourceManager.GetString("Navigation_About", Culture) ?? string.Empty;

    public static string Navigation_Settings => ResourceManager.GetString("Navigation_Settings", Culture) ?? string.Empty;

    public static string Navigation_Collapse => ResourceManager.GetString("Navigation_Collapse", Culture) ?? string.Empty;

    public static string Grouping_Today => ResourceManager.GetString("Grouping_Today", Culture) ?? string.Empty;

    public static string Grouping_Yesterday => ResourceManager.GetString("Grouping_Yesterday", Culture) ?? string.Empty;

    public static string Grouping_ThisWeek => ResourceManager.GetString("Grouping_ThisWeek", Culture) ?? string.Empty;

    public static string Grouping_LastWeek => ResourceManager.GetString("Grouping_LastWeek", Culture) ?? string.Empty;

    public static string Grouping_ThisMonth => ResourceManager.GetString("Grouping_ThisMonth", Culture) ?? string.Empty;

    public static string Grouping_Older => ResourceManager.GetString("Grouping_Older", Culture) ?? string.Empty;

    public static string NotAvailableInTrial_TextGeneral => ResourceManager.GetString("NotAvailableInTrial_TextGeneral", Culture) ?? string.Empty;

    public static string ActionCard_TrialRestricted => ResourceManager.GetString("ActionCard_TrialRestricted", Culture) ?? string.Empty;
}
