/*
 * Reads installed-program entries from the Uninstall keys of the machine and user hives, in both
 * the native and WoW6432Node views, and searches them by name, key name and publisher.
 * ReadProducts turns each readable subkey that has a display name and a parsable version into a
 * Product through CreateProduct, which may take the install folder from the icon path. GetProducts
 * caches each hive's list on first request, and FindSimilar walks those cached lists to collect
 * matches up to a maximum. The internal constructor lets another reader stand in for the registry.
 */
using System.IO;
using Microsoft.Win32;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.SafeErase.Function.Utilities.Registry;

public sealed class UninstallRegistry
{
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string UninstallPathWow = @"SOFTWARE\WoW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Filled lazily by GetProducts; an empty list is cached as well, so each hive is read at most
    /// once per instance.
    /// </summary>
    private readonly Dictionary<UninstallHive, IReadOnlyList<Product>> _products = new();

    private readonly Func<UninstallHive, IReadOnlyList<Product>> _readProducts;

    public UninstallRegistry() : this(ReadProducts)
    {
    }

    internal UninstallRegistry(Func<UninstallHive, IReadOnlyList<Product>> readProducts)
    {
        _readProducts = readProducts;
    }

    internal IReadOnlyList<Product> GetProducts(UninstallHive hive)
    {
        if (!_products.TryGetValue(hive, out var products))
        {
            products = _readProducts(hive);

            _products[hive] = products;
        }

        return products;
    }

    private static IReadOnlyList<Product> ReadProducts(UninstallHive hive)
    {
        // The LocalMachine values read from HKLM and every other value from HKCU, while the Wow
        // values select the WoW6432Node path.
        var root = hive is UninstallHive.LocalMachine or UninstallHive.LocalMachineWow
            ? Microsoft.Win32.Registry.LocalMachine
            : Microsoft.Win32.Registry.CurrentUser;
        var path = hive is UninstallHive.LocalMachineWow or UninstallHive.CurrentUserWow
            ? UninstallPathWow
            : UninstallPath;
        var products = new List<Product>();

        try
        {
            using var uninstall = root.OpenSubKey(path);

            if (uninstall == null)
                return products;

            foreach (var keyName in uninstall.GetSubKeyNames())
            {
                try
                {
                    using var subKey = uninstall.OpenSubKey(keyName);

                    if (subKey == null)
                        continue;

                    var valueNames = subKey.GetValueNames();

                    // Entries lacking either value are skipped, and so are subkeys that throw
                    // while being read.
                    if (Array.IndexOf(valueNames, "DisplayName") < 0 || Array.IndexOf(valueNames, "DisplayVersion") < 0)
                        continue;

                    var product = CreateProduct(subKey.GetValue("DisplayName")?.ToString(), subKey.GetValue("DisplayVersion")?.ToString(),
                        Array.IndexOf(valueNames, "InstallLocation") >= 0, subKey.GetValue("InstallLocation")?.ToString(),
                        subKey.GetValue("DisplayIcon")?.ToString(), subKey.GetValue("Publisher")?.ToString(), keyName);

                    if (product != null)
                        products.Add(product);
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            Log?.Error(ex, $"Uninstall key {root.Name}\\{path} can't be read");
        }

        return products;
    }

    internal static Product CreateProduct(string displayName, string displayVersion, bool hasInstallLocation, string installLocation,
        string displayIcon, string publisher, string keyName = null)
    {
        // A version that Version.TryParse rejects, such as null or a lone number like 5, drops the
        // product entirely.
        if (!Version.TryParse(displayVersion, out var version))
            return null;

        displayName = displayName?.Replace("\u00a0", " ");

        // For a blank location, the folder of an .exe icon path wins. Otherwise a key with no
        // InstallLocation value is dropped, and one whose value exists but is blank stays blank
        // unless its name contains Google Chrome.
        if (string.IsNullOrWhiteSpace(installLocation))
        {
            var icon = FolderOfDisplayIcon(displayIcon);

            if (!string.IsNullOrEmpty(icon))
                installLocation = icon;
            else if (!hasInstallLocation)
                return null;
            else if (displayName?.Contains("Google Chrome") == true)
                installLocation = @"C:\Program Files\Google\Chrome\Application";
        }

        return new Product(displayName, version, installLocation, publisher, keyName);
    }

    internal List<(UninstallHive Hive, Product Product)> FindSimilar(IEnumerable<string> texts, IEnumerable<string> publishers = null,
        int maximum = 5)
    {
        var searched = Cleaned(texts);
        var searchedPublishers = Cleaned(publishers ?? Array.Empty<string>());
        var similar = new List<(UninstallHive Hive, Product Product)>();

        void Add(Func<Product, bool> matches)
        {
            // Walks the hives in enum order and stops once the maximum is reached. The duplicate
            // check skips a product already taken from the same hive, so the publisher pass only
            // adds products the text pass missed.
            foreach (var hive in Enum.GetValues<UninstallHive>())
                foreach (var product in GetProducts(hive))
                {
                    if (similar.Count >= maximum)
                        return;

                    if (!matches(product) || similar.Any(entry => entry.Hive == hive && ReferenceEquals(entry.Product, product)))
                        continue;

                    similar.Add((hive, product));
                }
        }

        Add(product => searched.Any(text =>
                ContainsIgnoreCase(product.DisplayName, text) || ContainsIgnoreCase(product.KeyName, text) ||
                ContainsIgnoreCase(product.Publisher, text)));
        // Runs after the text pass, so text matches fill the list first, and once maximum is
        // reached this pass adds nothing.
        Add(product => searchedPublishers.Any(text => ContainsIgnoreCase(product.Publisher, text)));

        return similar;
    }

    internal static string FolderOfDisplayIcon(string displayIcon)
    {
        if (string.IsNullOrWhiteSpace(displayIcon))
            return null;

        var value = displayIcon.Trim();

        var index = value.LastIndexOf(',');

        // Strips a trailing icon index: "C:\App\app.exe",0 loses ,0 and then its quotes, leaving
        // C:\App\app.exe, whose folder C:\App is returned.
        if (index > 0 && int.TryParse(value[(index + 1)..].Trim(), out _))
            value = value[..index].Trim();

        value = value.Trim('"');

        if (!value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return null;

        try
        {
            // Relative paths give null, and an ArgumentException from the path calls also yields
            // null.
            return Path.IsPathFullyQualified(value) ? Path.GetDirectoryName(value) : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    internal static List<string> Cleaned(IEnumerable<string> values)
    {
        // Percent signs are removed, then blanks are trimmed, and null or empty results are
        // dropped: " %chrome% " becomes chrome.
        return values.Select(value => value?.Replace("%", "").Trim()).Where(value => !string.IsNullOrEmpty(value))
            .ToList();
    }

    internal static bool ContainsIgnoreCase(string value, string text)
    {
        // A null value counts as no match.
        return value?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    internal sealed record Product(string DisplayName, Version Version, string InstallLocation, string Publisher,
        string KeyName = null);
}
