/*
 * Reads and changes the Explorer context menu entries and the recycle bin menu entry.
 * IsContextMenuActive chooses by Windows build. Below 10240 it reports false; from 22000 on it
 * counts either a registered package or the all-users flag in the 64-bit HKLM view; in between it
 * checks the classic file verb key. SetContextMenu runs a separate executable elevated with the
 * install or uninstall argument. When installing from build 22000 on, it then tries to register
 * the package for the current account, and the outcome is reported as a ContextMenuChange value.
 * RegisterProvisionedContextMenu registers for this account a package already provisioned for all
 * users. The recycle bin entry is written by this process itself under HKLM, so it needs
 * administrator rights.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Win32;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.WinApp.UI.Settings
{
    /// <summary>
    /// The Explorer context menu entries: a sparse package from Windows 11 on, the classic file verb before,
    /// and the recycle bin entry. The registry entries live in HKLM, so writing them needs the administrator right.
    /// </summary>
    internal static class ShellIntegration
    {
        /// <summary>
        /// Compared ignoring case with each installed package's Id.Name when no family name is
        /// known.
        /// </summary>
        private const string ContextMenuPackageName = "SafeErase";

        private const string RecycleBinShellKey = @"SOFTWARE\Classes\CLSID\{645FF040-5081-101B-9F08-00AA002F954E}\Shell\SafeErase";
        private const string ClassicFileVerbKey = @"SOFTWARE\Classes\*\shell\VelmeLio";

        /// <summary>
        /// Returns null, not false, when the check throws, so callers can tell "unknown" from
        /// "off".
        /// </summary>
        public static bool? IsContextMenuActive()
        {
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240))
                return false;

            try
            {
                // From build 22000 on, the all-users flag counts as active even when the package
                // is not yet registered for this account.
                return UsePackage
                    ? HasContextMenuPackage() || IsProvisionedForAllUsers()
                    : HasClassicContextMenu();
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
                return null;
            }
        }

        /// <summary>
        /// The guard attribute lets the platform analyzer treat code reached with UsePackage true
        /// as running on build 22000 or later.
        /// </summary>
        [SupportedOSPlatformGuard("windows10.0.22000")]
        private static bool UsePackage => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);

        /// <summary>
        /// The package file is expected in the application's base directory.
        /// </summary>
        private static string PackagePath => Path.Combine(AppContext.BaseDirectory, "ContextMenu.msix");

        /// <summary>
        /// Returns null when the family name can't be read; HasContextMenuPackage then falls back
        /// to searching by package name.
        /// </summary>
        private static string? GetFamilyName()
        {
            try
            {
                return ContextMenuPackage.GetFamilyName(PackagePath);
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
                return null;
            }
        }

        [SupportedOSPlatform("windows10.0.10240")]
        private static bool HasContextMenuPackage(string? familyName = null)
        {
            var packageManager = new Windows.Management.Deployment.PackageManager();

            // With a family name the lookup is direct; without one, every package
            // FindPackagesForUser returns is scanned for ContextMenuPackageName.
            if (familyName is not null)
                return packageManager.FindPackagesForUser(string.Empty, familyName).Any();

            foreach (var package in packageManager.FindPackagesForUser(string.Empty))
            {
                if (package.Id.Name.Equals(ContextMenuPackageName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        private static bool IsProvisionedForAllUsers()
        {
            // The 64-bit view is opened explicitly, so a 32-bit process reads the same key as a
            // 64-bit one.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(ContextMenuPackage.AllUsersKey);

            // Only a DWORD value other than zero counts; a missing key, a missing value or a value
            // of another type gives false.
            return key?.GetValue(ContextMenuPackage.AllUsersValueName) is int value && value != 0;
        }

        /// <summary>
        /// Returns without result, and exceptions are only logged. It acts only from build 22000
        /// on, only when the all-users flag is set, and only when the package is not already found
        /// for this account.
        /// </summary>
        public static void RegisterProvisionedContextMenu()
        {
            try
            {
                if (!UsePackage || !IsProvisionedForAllUsers())
                    return;

                var familyName = GetFamilyName();

                if (HasContextMenuPackage(familyName))
                    return;

                Shared.Lib.Base.Logging.Internals.Log?.Info("Context menu provisioned for all users, registering it for this account");

                RegisterContextMenuPackage(familyName);
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
            }
        }

        [SupportedOSPlatform("windows10.0.22000")]
        private static bool RegisterContextMenuPackage(string? familyName)
        {
            try
            {
                var packageManager = new Windows.Management.Deployment.PackageManager();

                // First tries registration by family name. It counts as success only if the
                // operation completed and a follow-up lookup finds the package; otherwise it falls
                // back to adding the msix from disk.
                if (familyName is not null && WaitForDeployment(packageManager.RegisterPackageByFamilyNameAsync(familyName, null, Windows.Management.Deployment.DeploymentOptions.None, null, null), "register the context menu package by its family name") && HasContextMenuPackage(familyName))
                    return true;

                if (File.Exists(PackagePath))
                {
                    // The external location is the application folder, and registration is
                    // deferred while packages are in use.
                    var options = new Windows.Management.Deployment.AddPackageOptions
                    {
                        ExternalLocationUri = new Uri(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)),
                        DeferRegistrationWhenPackagesAreInUse = true,
                    };

                    WaitForDeployment(packageManager.AddPackageByUriAsync(new Uri(PackagePath), options), "add the context menu package");
                }

                // The result comes from this final lookup, not from the deployment status. With
                // familyName null, the lookup is the search by package name.
                return HasContextMenuPackage(familyName);
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
                return false;
            }
        }

        [SupportedOSPlatform("windows10.0.10240")]
        private static bool WaitForDeployment(Windows.Foundation.IAsyncOperationWithProgress<Windows.Management.Deployment.DeploymentResult, Windows.Management.Deployment.DeploymentProgress> operation, string what)
        {
            // Blocks the calling thread until the operation completes or DeploymentTimeout passes.
            using var completed = new ManualResetEvent(false);

            operation.Completed = (_, _) => completed.Set();

            if (!completed.WaitOne(DeploymentTimeout))
            {
                Shared.Lib.Base.Logging.Internals.Log?.Warning($"Timed out after {DeploymentTimeout.TotalSeconds} s waiting to {what}");
                return false;
            }

            // A finished operation can still have ended in error or been cancelled; only Completed
            // counts, and otherwise the error message is logged.
            if (operation.Status != Windows.Foundation.AsyncStatus.Completed)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Warning("Failed to " + what + ": " + operation.ErrorCode?.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Two minutes per wait. RegisterContextMenuPackage waits up to twice, so it can block for
        /// about four minutes.
        /// </summary>
        private static readonly TimeSpan DeploymentTimeout = TimeSpan.FromMinutes(2);

        private static bool HasClassicContextMenu()
        {
            using var classicFileVerb = Registry.LocalMachine.OpenSubKey(ClassicFileVerbKey);

            // Only a non-empty string value counts as an installed classic verb.
            return classicFileVerb?.GetValue(@"ExplorerCommandHandler") is string path && path.Length > 0;
        }

        public static ContextMenuChange SetContextMenu(bool active)
        {
            try
            {
                var commandLinePath = Path.Combine(AppContext.BaseDirectory, Function.Configuration.SharedGlobals.DALRIVIKExecutableName);

                if (!File.Exists(commandLinePath))
                    return ContextMenuChange.Failed;

                // Runs the command-line executable named by DALRIVIKExecutableName with
                // administrator rights, passing the install or uninstall argument according to
                // active.
                var process = Shared.Lib.Base.Support.ProcessManager.StartProcess(commandLinePath, new()
                {
                    RunAsAdmin = true,
                    Args = [active ? Function.Configuration.CommandLineArgs.InstallCommandLineArgument : Function.Configuration.CommandLineArgs.UninstallCommandLineArgument],
                });

                // Waits with no timeout for the elevated process to exit.
                process?.WaitForExit();

                // A process that didn't start, or that exits with a non-zero code, is reported as
                // Failed.
                if (process is null || process.ExitCode != 0)
                    return ContextMenuChange.Failed;

                // Removal, and installation before build 22000, are complete once the process
                // exits with 0.
                if (!active || !UsePackage)
                    return ContextMenuChange.Done;

                var familyName = GetFamilyName();

                if (HasContextMenuPackage(familyName) || RegisterContextMenuPackage(familyName))
                    return ContextMenuChange.Done;

                // The package is still not found for this account after the attempt: with the
                // all-users flag set the result is DoneAfterRestart, otherwise DoneNotImmediately.
                return IsProvisionedForAllUsers()
                    ? ContextMenuChange.DoneAfterRestart
                    : ContextMenuChange.DoneNotImmediately;
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
                return ContextMenuChange.Failed;
            }
        }

        // Whether the recycle bin's context menu holds the entry with a command.
        public static bool IsRecycleBinMenuActive()
        {
            try
            {
                // Reads the default value of the entry's command subkey; only a non-empty string
                // counts as active.
                using var command = Registry.LocalMachine.OpenSubKey(RecycleBinShellKey + @"\command");

                return command?.GetValue(null) is string commandLine && commandLine.Length > 0;
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
                return false;
            }
        }

        // Writes or removes the recycle bin entry - under HKLM, hence the administrator check first.
        public static bool SetRecycleBinMenu(bool active)
        {
            // Without administrator rights it returns false before touching the registry.
            if (!CommonUtilities.UserIsAdministrator)
                return false;

            try
            {
                if (!active)
                {
                    // With throwOnMissingSubKey false, removing an entry that doesn't exist still
                    // returns true.
                    Registry.LocalMachine.DeleteSubKeyTree(RecycleBinShellKey, false);
                    return true;
                }

                // If ProcessPath is null, the path is built from the base directory, AppBaseName
                // and ".exe".
                var exePath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, Function.Configuration.SharedGlobals.AppBaseName + ".exe");

                using var verb = Registry.LocalMachine.CreateSubKey(RecycleBinShellKey);

                // The menu text comes from the resources in the UI language active at the time of
                // writing, and stays in the registry as written.
                verb.SetValue(null, Resources.Properties.Strings.Tools_RecycleBin_MenuText);

                using var command = verb.CreateSubKey("command");

                // The executable path is quoted so that paths with spaces stay one argument;
                // /SILENT and /EMPTYREC follow it.
                command.SetValue(null, $"\"{exePath}\" /SILENT /EMPTYREC");
                return true;
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
                return false;
            }
        }
    }
}
