using MelsaRa.SafeErase.Function.Configuration.Settings;
using Microsoft.Win32;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The Fortress Mode registration of this computer: the boot entry's identifier, the version it
/// was built with and the payload hashes. It is kept in this Windows installation's registry, not
/// in the global settings, which a portable installation carries from one computer to the next.
/// </summary>
public sealed class FortressRegistration
{
    private const string IdentifierValue = "ExclusiveModeIdentifier";
    private const string VersionValue = "ExclusiveModeVersion";
    private const string HashesValue = "PayloadHashes";

    private FortressRegistration(string? identifier, string? version, Dictionary<string, string>? payloadHashes)
    {
        Identifier = identifier;
        Version = version;
        PayloadHashes = payloadHashes;
    }

    private static string KeyPath => @"SOFTWARE\" + SharedGlobals.SafeEraseRegistryPath + @"\FortressMode";

    public string? Identifier { get; private set; }

    public string? Version { get; private set; }

    /// <summary>
    /// SHA-256 of each payload file by name; null when none were recorded.
    /// </summary>
    public Dictionary<string, string>? PayloadHashes { get; private set; }

    /// <summary>
    /// Reads this computer's registration; an empty one when there is none.
    /// </summary>
    public static FortressRegistration ForThisComputer()
    {
        using var key = Registry.LocalMachine.OpenSubKey(KeyPath);
        var hashes = (key?.GetValue(HashesValue) as string[])?
            .Select(line => line.Split('=', 2))
            .Where(parts => parts.Length == 2)
            .ToDictionary(parts => parts[0], parts => parts[1], StringComparer.OrdinalIgnoreCase);
        return new(key?.GetValue(IdentifierValue) as string, key?.GetValue(VersionValue) as string, hashes);
    }

    /// <summary>
    /// Stores the registration; nulls remove the values.
    /// </summary>
    public void Save(string? identifier, string? version, Dictionary<string, string>? payloadHashes)
    {
        using var key = Registry.LocalMachine.CreateSubKey(KeyPath, true);
        SetOrDelete(key, IdentifierValue, identifier);
        SetOrDelete(key, VersionValue, version);
        if (payloadHashes is null)
            key.DeleteValue(HashesValue, false);
        else
            key.SetValue(HashesValue, payloadHashes.Select(h => h.Key + "=" + h.Value).ToArray(), RegistryValueKind.MultiString);

        Identifier = identifier;
        Version = version;
        PayloadHashes = payloadHashes;
    }

    /// <summary>
    /// Moves the registration that older versions kept in the machine-wide global settings to
    /// this computer, once: only while this computer holds none, and the settings then drop it so
    /// that no second computer inherits it. When this computer has its own, the one in the
    /// settings belongs to another computer and stays where it is.
    /// </summary>
    /// <returns><c>true</c> if the settings changed and should be saved.</returns>
    public bool MigrateFrom(GlobalSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.ExclusiveModeIdentifier) || !string.IsNullOrWhiteSpace(Identifier))
            return false;

        Save(settings.ExclusiveModeIdentifier, settings.ExclusiveModeVersion, PayloadHashes);
        settings.ExclusiveModeIdentifier = null;
        settings.ExclusiveModeVersion = null;
        return true;
    }

    private static void SetOrDelete(RegistryKey key, string name, string? value)
    {
        if (value is null)
            key.DeleteValue(name, false);
        else
            key.SetValue(name, value);
    }
}
