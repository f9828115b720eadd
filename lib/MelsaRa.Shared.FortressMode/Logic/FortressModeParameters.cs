namespace MelsaRa.Shared.FortressMode.Logic;

/// <summary>
/// What Fortress Mode is built from and how it is registered: the product, the files it takes
/// along into the offline environment, and the registration the product keeps.
/// </summary>
public class FortressModeParameters
{
    /// <summary>
    /// Called after Fortress Mode was set up or removed, so the product stores
    /// <see cref="ExclusiveModeIdentifier"/>, <see cref="ExclusiveModeVersion"/> and <see cref="PayloadHashes"/>.
    /// </summary>
    public Action<FortressModeParameters>? SaveSettingsCallback { get; set; }

    /// <summary>
    /// Identifier of the boot entry, a GUID in braces; null while none is set up.
    /// </summary>
    public string? ExclusiveModeIdentifier { get; set; }

    /// <summary>
    /// Product version the offline environment was built with.
    /// </summary>
    public string? ExclusiveModeVersion { get; set; }

    /// <summary>
    /// SHA-256 (hex) of each payload file, by file name, taken when it was built.
    /// </summary>
    public Dictionary<string, string>? PayloadHashes { get; set; }

    /// <summary>
    /// True to refuse a restart into a payload whose files no longer match <see cref="PayloadHashes"/>.
    /// </summary>
    public bool RequirePayloadIntegrity { get; set; }

    public string ProductVersion { get; set; } = string.Empty;

    /// <summary>
    /// True to copy the .NET runtime the program runs on into the offline environment.
    /// </summary>
    public bool CopyDotNet { get; set; }

    public string ProductName { get; set; } = string.Empty;

    /// <summary>
    /// Display name of Fortress Mode.
    /// </summary>
    public string FortressMode { get; set; } = string.Empty;

    /// <summary>
    /// Name of the boot entry in the boot menu.
    /// </summary>
    public string BootEntryDescription { get; set; } = string.Empty;

    /// <summary>
    /// Short product name; it names the payload folder and image.
    /// </summary>
    public string ProductShort { get; set; } = string.Empty;

    /// <summary>
    /// Where the program starts from in the offline environment (on its drive X:).
    /// </summary>
    public string REProductStartPath { get; set; } = string.Empty;

    /// <summary>
    /// The product's folder below the common application data, where <see cref="AdditionalProgramFiles"/> go.
    /// </summary>
    public string ProductGlobalDataDirectory { get; set; } = string.Empty;

    /// <summary>
    /// True to offer the Windows Recovery Environment when the offline environment ends abnormally.
    /// </summary>
    public bool RecoveryMenuOnAbnormalExit { get; set; }

    /// <summary>
    /// Shown when leaving Fortress Mode.
    /// </summary>
    public string? ExitHint { get; set; }

    /// <summary>
    /// Log files and folders of the offline run that are worth saving.
    /// </summary>
    public IReadOnlyList<string>? LogPathsToSave { get; set; }

    public string? LogsFolderName { get; set; }

    public int HelpID { get; set; }

    /// <summary>
    /// Further files (such as the settings) taken into the offline environment.
    /// </summary>
    public IEnumerable<string>? AdditionalProgramFiles { get; set; }
}
