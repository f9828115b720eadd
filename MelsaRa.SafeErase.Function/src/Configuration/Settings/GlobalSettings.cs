using System.Xml.Serialization;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.SafeErase.Function.Configuration.Legacy;

namespace MelsaRa.SafeErase.Function.Configuration.Settings;

/// <summary>
/// The settings for every user of this machine, kept as one XML file in the common data folder.
/// </summary>
public class GlobalSettings : SettingsBase
{
    public int MaxActionPossibleOneTime { get; set; } = 1;
    public bool LogEnabled { get; set; } = true;
    /// <summary>The licence as the licence library stores it (encrypted).</summary>
    public string License { get; set; } = string.Empty;
    public string LicenseUserID { get; set; } = string.Empty;
    public SharedConfig.UpdateCheckData UpdateCheck { get; set; } = new();
    public FortressModeState FortressMode { get; set; } = new();
    /// <summary>The Fortress mode registration as older versions kept it here (see FortressRegistration).</summary>
    public string? ExclusiveModeIdentifier { get; set; }
    public string? ExclusiveModeVersion { get; set; }

    /// <summary>
    /// The administrator's policy (the Policies key, as 004 read it); with no value set, free
    /// space wiping is allowed.
    /// </summary>
    [XmlIgnore]
    public bool Policy_AllowFreeSpaceWiping
    {
        get
        {
            string value = SettingClass_Legacy.ReadFromRegistry(string.Empty, "AllowFreeSpaceWiping", true);
            return string.IsNullOrEmpty(value) || (bool.TryParse(value, out bool allowed) && allowed);
        }
    }

    /// <summary>
    /// The report operator as the administrator's policy sets it (Policies key); empty when not
    /// set, and then the user's own entry (UserSettings.ReportOperator*) is used.
    /// </summary>
    public static string Policy_ReportOperatorName => ReadPolicy("ReportOperatorName");
    public static string Policy_ReportOperatorTitle => ReadPolicy("ReportOperatorTitle");
    public static string Policy_ReportOperatorOrganization => ReadPolicy("ReportOperatorOrganization");
    public static string Policy_ReportOperatorLocation => ReadPolicy("ReportOperatorLocation");
    public static string Policy_ReportOperatorContact => ReadPolicy("ReportOperatorContact");

    /// <summary>The administrator's policy for Reset for sale, read like the one above.</summary>
    [XmlIgnore]
    public bool Policy_AllowResetForSale
    {
        get
        {
            string value = SettingClass_Legacy.ReadFromRegistry(string.Empty, "AllowResetForSale", true);
            return string.IsNullOrEmpty(value) || (bool.TryParse(value, out bool allowed) && allowed);
        }
    }

    private static string ReadPolicy(string valueName) => SettingClass_Legacy.ReadFromRegistry(string.Empty, valueName, true);

    public static GlobalSettings Load(string fileName) => SettingsBase.Load<GlobalSettings>(fileName) ?? new();
}
