using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using MelsaRa.Shared.FortressMode.Properties;
using MelsaRa.Shared.Lib.Base.Logging;
namespace MelsaRa.Shared.FortressMode.Logic;

using WinRE = MelsaRa.Shared.WinRE.WinRE;

/// <summary>
/// Sets up, starts and removes Fortress Mode: a copy of the Windows Recovery Environment that holds
/// the product and boots from a ramdisk entry of its own.
/// </summary>
public static class FortressModeLifecycle
{
    /// <summary>
    /// Texts shown when a restart into Fortress Mode fails.
    /// </summary>
    public class Messages
    {
        public string ArmFailed { get; set; } = string.Empty;

        public string RestartFailed { get; set; } = string.Empty;

        public string IncompatibleBitLocker { get; set; } = string.Empty;

        /// <summary>
        /// Reason given to Windows for the restart.
        /// </summary>
        public string RestartReason { get; set; } = string.Empty;
    }

    private const string ReAgentFileName = "reagent.xml";
    private const string BootSdiFileName = "boot.sdi";

    /// <summary>
    /// The payload image of the product.
    /// </summary>
    public static string GetImagePath(FortressModeParameters parameters)
        => Path.Combine(WinRE.GetProductPayloadDirectory(parameters.ProductShort), parameters.ProductShort + ".WIM");

    /// <summary>
    /// Builds the payload from this computer's Windows RE image and the running program, creates or
    /// reuses the boot entry, and hands the new registration to <see cref="FortressModeParameters.SaveSettingsCallback"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">A step failed; the message says which.</exception>
    public static void Build(FortressModeParameters parameters)
    {
        var payloadDirectory = WinRE.GetProductPayloadDirectory(parameters.ProductShort);
        var image = GetImagePath(parameters);
        Directory.CreateDirectory(payloadDirectory);

        CopyWindowsReImage(image);
        File.Copy(Path.Combine(WindowsDirectory, "Boot", IsUefi ? @"DVD\EFI" : @"DVD\PCAT", BootSdiFileName), Path.Combine(payloadDirectory, BootSdiFileName), true);
        File.Copy(WinRE.ReAgentConfigPath, Path.Combine(payloadDirectory, ReAgentFileName), true);

        var mountDirectory = Path.Combine(Path.GetTempPath(), parameters.ProductShort + ".mount");
        Directory.CreateDirectory(mountDirectory);
        Run("dism.exe", $"/Mount-Wim /WimFile:\"{image}\" /Index:1 /MountDir:\"{mountDirectory}\"");
        var committed = false;
        try
        {
            AddProduct(parameters, mountDirectory);
            Run("dism.exe", $"/Unmount-Wim /MountDir:\"{mountDirectory}\" /Commit");
            committed = true;
        }
        finally
        {
            if (!committed)
                WinRE.RunTool("dism.exe", $"/Unmount-Wim /MountDir:\"{mountDirectory}\" /Discard");
        }

        parameters.ExclusiveModeIdentifier = CreateBootEntry(parameters);
        parameters.ExclusiveModeVersion = parameters.ProductVersion;
        parameters.PayloadHashes = HashPayload(payloadDirectory);
        parameters.SaveSettingsCallback?.Invoke(parameters);
        Internals.Log?.Info("FortressMode: set up " + parameters.ExclusiveModeIdentifier + " in " + payloadDirectory);
    }

    /// <summary>
    /// Removes the boot entry and the payload, and clears the registration through
    /// <see cref="FortressModeParameters.SaveSettingsCallback"/>.
    /// </summary>
    /// <returns><c>true</c> if nothing of Fortress Mode is left.</returns>
    public static bool Remove(FortressModeParameters parameters)
    {
        var removed = WinRE.RemoveBootEnvironment(parameters.ExclusiveModeIdentifier, parameters.ProductShort);
        var gone = !Directory.Exists(WinRE.GetProductPayloadDirectory(parameters.ProductShort))
            && (removed || !WinRE.BootObjectExists(parameters.ExclusiveModeIdentifier));
        if (gone)
        {
            parameters.ExclusiveModeIdentifier = null;
            parameters.ExclusiveModeVersion = null;
            parameters.PayloadHashes = null;
            parameters.SaveSettingsCallback?.Invoke(parameters);
        }

        return gone;
    }

    /// <summary>
    /// Whether the payload still matches the hashes taken when it was built.
    /// </summary>
    public static bool IsPayloadIntact(FortressModeParameters parameters)
    {
        if (parameters.PayloadHashes is not { Count: > 0 } expected)
            return false;

        var actual = HashPayload(WinRE.GetProductPayloadDirectory(parameters.ProductShort));
        return expected.Count == actual.Count
            && expected.All(e => actual.TryGetValue(e.Key, out var hash) && string.Equals(hash, e.Value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Restarts the computer once into Fortress Mode, after <paramref name="confirm"/> agreed. The
    /// normal start is kept: only the next start goes to Fortress Mode.
    /// </summary>
    /// <param name="parameters">The registration to start.</param>
    /// <param name="confirmation">The question put to <paramref name="confirm"/>.</param>
    /// <param name="skipMigration">False to copy <see cref="FortressModeParameters.AdditionalProgramFiles"/>
    /// into the payload before the restart, so the offline run has the current settings; null or true
    /// leaves them as built.</param>
    /// <param name="onSkipMigrationChanged">Told which choice was taken, when one was offered.</param>
    /// <param name="messages">Texts shown when a step fails.</param>
    /// <param name="confirm">Asks the user; false cancels.</param>
    /// <returns><c>true</c> if the computer is restarting into Fortress Mode.</returns>
    public static bool ActivateFortressMode(FortressModeParameters parameters, string confirmation, bool? skipMigration,
        Action<bool>? onSkipMigrationChanged, Messages messages, Func<string, bool> confirm)
    {
        var identifier = parameters.ExclusiveModeIdentifier;
        if (!WinRE.BootObjectExists(identifier)
            || !File.Exists(GetImagePath(parameters))
            || (parameters.RequirePayloadIntegrity && !IsPayloadIntact(parameters)))
        {
            Show(messages.ArmFailed, MessageBoxImage.Error);
            return false;
        }

        if (!confirm(confirmation))
            return false;

        if (skipMigration is { } skip)
        {
            onSkipMigrationChanged?.Invoke(skip);
            if (!skip)
                CopyFiles(parameters.AdditionalProgramFiles, Path.Combine(WinRE.GetProductPayloadDirectory(parameters.ProductShort), "Settings"));
        }

        var systemDrive = Path.GetPathRoot(WindowsDirectory)!.TrimEnd('\\');
        // manage-bde answers 0 only when the system drive has BitLocker protectors; they are
        // suspended for one start, since the ramdisk start would otherwise ask for the recovery key.
        var bitLocker = WinRE.RunTool("manage-bde.exe", "-protectors -get " + systemDrive) == 0;
        if (bitLocker && WinRE.RunTool("manage-bde.exe", $"-protectors -disable {systemDrive} -RebootCount 1") != 0)
        {
            Show(messages.IncompatibleBitLocker, MessageBoxImage.Error);
            return false;
        }

        if (WinRE.BcdEdit("/bootsequence " + identifier) != 0)
        {
            Show(messages.ArmFailed, MessageBoxImage.Error);
            Resume(bitLocker, systemDrive);
            return false;
        }

        var reason = messages.RestartReason.Replace("\"", "'");
        if (WinRE.RunTool("shutdown.exe", $"/r /t 0 /d p:4:1 /c \"{reason}\"") != 0)
        {
            WinRE.BcdEdit("/deletevalue {bootmgr} bootsequence");
            Resume(bitLocker, systemDrive);
            Show(messages.RestartFailed, MessageBoxImage.Error);
            return false;
        }

        return true;
    }

    private static void Resume(bool bitLocker, string systemDrive)
    {
        if (bitLocker)
            WinRE.RunTool("manage-bde.exe", "-protectors -enable " + systemDrive);
    }

    private static void Show(string message, MessageBoxImage image)
    {
        if (!string.IsNullOrEmpty(message))
            MessageBox.Show(message, string.Empty, MessageBoxButton.OK, image);
    }

    private static string WindowsDirectory => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>
    /// Copies Windows RE's image. While Windows RE is enabled its image lies on the recovery
    /// partition; disabling it moves the image to the Windows folder, and enabling it moves it back.
    /// </summary>
    private static void CopyWindowsReImage(string target)
    {
        var source = Path.Combine(Path.GetDirectoryName(WinRE.ReAgentConfigPath)!, "Winre.wim");
        var disabled = false;
        if (!File.Exists(source))
        {
            Run("reagentc.exe", "/disable");
            disabled = true;
        }

        try
        {
            if (!File.Exists(source))
                throw new InvalidOperationException(Resources.Error_NoWindowsRE);
            File.Copy(source, target, true);
            File.SetAttributes(target, FileAttributes.Normal);
        }
        finally
        {
            if (disabled)
                WinRE.RunTool("reagentc.exe", "/enable");
        }
    }

    /// <summary>
    /// Puts the program, its runtime and its further files into the mounted image, and starts the
    /// program in place of the recovery shell.
    /// </summary>
    private static void AddProduct(FortressModeParameters parameters, string mountDirectory)
    {
        var startPath = parameters.REProductStartPath;
        var programFolder = Path.Combine(mountDirectory, Path.GetDirectoryName(startPath)![Path.GetPathRoot(startPath)!.Length..]);
        CopyDirectory(AppContext.BaseDirectory, programFolder);

        var launch = startPath;
        if (parameters.CopyDotNet)
        {
            // The runtime folder is shared\Microsoft.NETCore.App\<version> below the dotnet root.
            var runtime = Path.GetDirectoryName(typeof(object).Assembly.Location)!;
            var dotnetRoot = Path.GetFullPath(Path.Combine(runtime, "..", "..", ".."));
            CopyDirectory(dotnetRoot, Path.Combine(mountDirectory, "Program Files", "dotnet"));
        }

        CopyFiles(parameters.AdditionalProgramFiles,
            Path.Combine(mountDirectory, "ProgramData", parameters.ProductGlobalDataDirectory));

        File.WriteAllLines(Path.Combine(mountDirectory, "Windows", "System32", "winpeshl.ini"),
        [
            "[LaunchApps]",
            @"%SYSTEMROOT%\System32\wpeinit.exe",
            launch,
        ]);
    }

    /// <summary>
    /// Creates the ramdisk boot entry for the payload, or brings the registered one up to date.
    /// </summary>
    /// <returns>The entry's identifier.</returns>
    private static string CreateBootEntry(FortressModeParameters parameters)
    {
        var identifier = parameters.ExclusiveModeIdentifier;
        if (identifier is null || !WinRE.BootObjectExists(identifier))
        {
            identifier = Guid.NewGuid().ToString("B");
            Run("bcdedit.exe", $"/create {identifier} /d \"{parameters.BootEntryDescription.Replace("\"", "'")}\" /application osloader");
        }

        var systemDrive = Path.GetPathRoot(WindowsDirectory)!.TrimEnd('\\');
        var image = $@"\{parameters.ProductShort}\{parameters.ProductShort}.WIM";
        // The shared ramdisk options entry may exist already; only its settings count.
        WinRE.BcdEdit("/create {ramdiskoptions}");
        Run("bcdedit.exe", "/set {ramdiskoptions} ramdisksdidevice partition=" + systemDrive);
        Run("bcdedit.exe", $@"/set {{ramdiskoptions}} ramdisksdipath \{parameters.ProductShort}\{BootSdiFileName}");
        Run("bcdedit.exe", $"/set {identifier} device ramdisk=[{systemDrive}]{image},{{ramdiskoptions}}");
        Run("bcdedit.exe", $"/set {identifier} osdevice ramdisk=[{systemDrive}]{image},{{ramdiskoptions}}");
        Run("bcdedit.exe", $@"/set {identifier} path \windows\system32\{(IsUefi ? "winload.efi" : "winload.exe")}");
        Run("bcdedit.exe", $@"/set {identifier} systemroot \windows");
        Run("bcdedit.exe", $"/set {identifier} winpe yes");
        Run("bcdedit.exe", $"/set {identifier} detecthal yes");

        ulong reValue = 0;
        var reGuid = Guid.Empty;
        uint reIndex = 0;
        string? reText = null;
        if (parameters.RecoveryMenuOnAbnormalExit && WinRE.GetReParameter(ref reValue, ref reGuid, ref reIndex, ref reText) && reGuid != Guid.Empty)
        {
            Run("bcdedit.exe", $"/set {identifier} recoverysequence {reGuid:B}");
            Run("bcdedit.exe", $"/set {identifier} recoveryenabled yes");
        }
        else
        {
            WinRE.BcdEdit($"/set {identifier} recoveryenabled no");
        }

        return identifier;
    }

    private static Dictionary<string, string> HashPayload(string payloadDirectory)
    {
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(payloadDirectory))
            return hashes;

        foreach (var file in Directory.EnumerateFiles(payloadDirectory))
        {
            using var stream = File.OpenRead(file);
            hashes[Path.GetFileName(file)] = Convert.ToHexString(SHA256.HashData(stream));
        }

        return hashes;
    }

    private static void CopyFiles(IEnumerable<string>? files, string targetDirectory)
    {
        Directory.CreateDirectory(targetDirectory);
        foreach (var file in files ?? [])
        {
            if (File.Exists(file))
                File.Copy(file, Path.Combine(targetDirectory, Path.GetFileName(file)), true);
        }
    }

    private static void CopyDirectory(string source, string target)
    {
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, directory)));
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(target, Path.GetRelativePath(source, file)), true);
    }

    private static void Run(string tool, string arguments)
    {
        var exitCode = WinRE.RunTool(tool, arguments);
        if (exitCode != 0)
            throw new InvalidOperationException(string.Format(Resources.Error_Tool, tool + " " + arguments, exitCode));
    }

    private static bool IsUefi => GetFirmwareType(out var type) && type == FirmwareTypeUefi;

    private const uint FirmwareTypeUefi = 2;

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetFirmwareType(out uint firmwareType);
}
