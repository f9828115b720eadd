/*
 * Removes a fixed set of browser trace keys beneath HKEY_CURRENT_USER and refuses any other path.
 * Exists and Delete both pass the caller's path through AllowedSubKey first. That method strips
 * the current-user prefix and checks the rest against the allowed list, and only a match ever
 * reaches the registry. The one-argument overloads use the real current-user hive and AllowedKeys,
 * while the three-argument overloads take any root and list.
 */
using Microsoft.Win32;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.SafeErase.Function.Utilities.Registry;

public static class RegistryTraceEraser
{
    private const string EdgeStorage =
        @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppContainer\Storage\microsoft.microsoftedge_8wekyb3d8bbwe\MicrosoftEdge\";

    /// <summary>
    /// Tried in this order, ignoring case, and the first one that begins the path is stripped, so a
    /// path naming any other hive gets no match.
    /// </summary>
    private static readonly string[] CurrentUserPrefixes = { @"HKEY_CURRENT_USER\", @"HKCU\" };

    public static IReadOnlyCollection<string> AllowedKeys { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        @"Software\Microsoft\FTP",
        @"Software\Microsoft\Internet Explorer\TypedURLs",
        @"Software\Microsoft\Internet Explorer\TypedURLsTime",
        @"Software\Microsoft\Internet Explorer\TypedURLsVisitCount",
        @"Software\Microsoft\Internet Explorer\IntelliForms",
        @"Software\Microsoft\Internet Explorer\FullScreen\FullScreen",
        @"Software\Microsoft\Internet Explorer\FullScreen\AllowDomains",
        EdgeStorage + "TypedURLs",
        EdgeStorage + "TypedURLsTime",
        EdgeStorage + "TypedURLsVisitCount",
        EdgeStorage + "IntelliForms",
        EdgeStorage + "FullScreen",
        EdgeStorage + @"FullScreen\AllowDomains"
    };

    public static bool Exists(string keyPath)
    {
        return Exists(keyPath, Microsoft.Win32.Registry.CurrentUser, AllowedKeys);
    }

    public static RegistryTraceResult Delete(string keyPath)
    {
        return Delete(keyPath, Microsoft.Win32.Registry.CurrentUser, AllowedKeys);
    }

    public static string AllowedSubKey(string keyPath, IReadOnlyCollection<string> allowedKeys)
    {
        var prefix     = CurrentUserPrefixes.FirstOrDefault(p => keyPath.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        if (prefix == null)
            return null;

        // Trailing backslashes are dropped before the exact, case-insensitive lookup:
        // HKCU\Software\Microsoft\FTP\ becomes Software\Microsoft\FTP, which is allowed, while a
        // deeper key below it is not.
        var subKey = keyPath[prefix.Length..].TrimEnd('\\');
        return allowedKeys.Contains(subKey, StringComparer.OrdinalIgnoreCase) ? subKey : null;
    }

    public static bool Exists(string keyPath, RegistryKey root, IReadOnlyCollection<string> allowedKeys)
    {
        var subKey = AllowedSubKey(keyPath, allowedKeys);

        if (subKey == null)
            return false;

        try
        {
            using var key = root.OpenSubKey(subKey);

            return key != null;
        }
        catch (Exception)
        {
            // An error while opening is reported as existing, whereas a key that is simply absent
            // gives false.
            return true;
        }
    }

    public static RegistryTraceResult Delete(string keyPath, RegistryKey root, IReadOnlyCollection<string> allowedKeys)
    {
        var subKey = AllowedSubKey(keyPath, allowedKeys);

        if (subKey == null)
        {
            Log?.Warning("Registry trace refused, not an allowed key below HKEY_CURRENT_USER: " + keyPath);

            return RegistryTraceResult.NotAllowed;
        }

        try
        {
            // Opened first so that a missing key returns NotFound rather than Deleted, and an
            // error reaching it returns Failed before any deletion is tried.
            using var key = root.OpenSubKey(subKey);

            if (key == null)
                return RegistryTraceResult.NotFound;
        }
        catch (Exception exception)
        {
            Log?.Error(exception, "Registry trace could not be deleted: {0}", keyPath);

            return RegistryTraceResult.Failed;
        }

        try
        {
            // Removes the key together with all its subkeys; passing false keeps a key that
            // vanished in the meantime from throwing.
            root.DeleteSubKeyTree(subKey, false);

            return RegistryTraceResult.Deleted;
        }
        catch (Exception exception)
        {
            Log?.Error(exception, "Registry trace could not be deleted: {0}", keyPath);

            return RegistryTraceResult.Failed;
        }
    }
}
