using System.Diagnostics;
using System.Xml.Linq;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.WinRE;

/// <summary>
/// The Windows Recovery Environment and the boot entries of a product's offline environment: the
/// product's payload (its WIM image with <c>reagent.xml</c> and <c>boot.sdi</c>) lies in a folder
/// named after the product at the root of the system drive, and boots through a ramdisk entry in
/// the boot configuration data, whose identifier the product records.
/// </summary>
public static class WinRE
{
    /// <summary>
    /// Where <c>reagentc</c> keeps the Windows RE configuration of the running installation.
    /// </summary>
    public static string ReAgentConfigPath
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Recovery", "ReAgent.xml");

    /// <summary>
    /// The product's payload folder at the root of the system drive, the same for every user.
    /// </summary>
    /// <param name="productShort">The product's short name, which also names its WIM image.</param>
    public static string GetProductPayloadDirectory(string productShort)
    {
        var systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
        return Path.Combine(string.IsNullOrEmpty(systemRoot) ? @"C:\" : systemRoot, productShort);
    }

    /// <summary>
    /// Whether the boot configuration data holds an object with this identifier.
    /// </summary>
    /// <param name="identifier">The object's identifier, a GUID in braces; none means no object.</param>
    /// <exception cref="InvalidOperationException"><c>bcdedit</c> could not be run.</exception>
    public static bool BootObjectExists(string? identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
            return false;

        return BcdEdit("/enum " + identifier) == 0;
    }

    /// <summary>
    /// Reads the Windows RE configuration of the running installation, after <c>reagentc /info</c>
    /// has brought it up to date.
    /// </summary>
    /// <param name="reValue">Offset of the partition that holds Windows RE.</param>
    /// <param name="reGuid">Identifier of the Windows RE boot entry.</param>
    /// <param name="reIndex">Identifier of the disk that holds Windows RE.</param>
    /// <param name="reText">Path of Windows RE on that partition.</param>
    /// <returns><c>true</c> if Windows RE is enabled.</returns>
    public static bool GetReParameter(ref ulong reValue, ref Guid reGuid, ref uint reIndex, ref string? reText)
    {
        RunTool("reagentc.exe", "/info");

        var config = XDocument.Load(ReAgentConfigPath).Root
            ?? throw new InvalidDataException(ReAgentConfigPath + " holds no configuration.");

        if (Guid.TryParse(config.Element("WinreBCD")?.Attribute("id")?.Value, out var guid))
            reGuid = guid;

        var location = config.Element("WinreLocation");
        if (ulong.TryParse(location?.Attribute("offset")?.Value, out var offset))
            reValue = offset;
        if (uint.TryParse(location?.Attribute("id")?.Value, out var id))
            reIndex = id;
        reText = location?.Attribute("path")?.Value;

        return config.Element("InstallState")?.Attribute("state")?.Value == "1";
    }

    /// <summary>
    /// Removes the product's offline environment: its boot entry, then its payload folder.
    /// </summary>
    /// <param name="identifier">The boot entry's identifier; none means there is no entry to remove.</param>
    /// <param name="productShort">The product's short name, which names its payload folder.</param>
    /// <returns><c>true</c> if a boot entry was removed.</returns>
    public static bool RemoveBootEnvironment(string? identifier, string productShort)
    {
        var removed = BootObjectExists(identifier) && BcdEdit("/delete " + identifier + " /cleanup") == 0;

        var payloadDirectory = GetProductPayloadDirectory(productShort);
        if (Directory.Exists(payloadDirectory))
            Directory.Delete(payloadDirectory, true);

        return removed;
    }

    /// <summary>
    /// Runs <c>bcdedit</c> with the given arguments.
    /// </summary>
    /// <returns>Its exit code.</returns>
    public static int BcdEdit(string arguments) => RunTool("bcdedit.exe", arguments);

    /// <summary>
    /// Runs a tool of the Windows system folder (bcdedit, reagentc, dism …) hidden and waits for it.
    /// </summary>
    /// <returns>Its exit code.</returns>
    public static int RunTool(string fileName, string arguments)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), fileName), arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Cannot run " + fileName + ".");
        // Both streams are read to the end so the tool can't block on a full pipe.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        error.Wait();
        process.WaitForExit();
        Internals.Log?.Info("\"" + fileName + " " + arguments + "\" returns " + process.ExitCode);
        return process.ExitCode;
    }
}
