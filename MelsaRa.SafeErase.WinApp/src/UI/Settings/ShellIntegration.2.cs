using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.SafeErase.WinApp.UI.Settings;

/// <summary>
/// Shell integration state: Explorer context menu and Recycle-Bin menu.
/// </summary>
internal static class ShellIntegration
{
   private const string ContextMenuPackageName = "SafeErase";

   private const string ClassicFileVerbKey = "SOFTWARE\\Classes\\*\\shell\\VelmeLio";

   /// <summary>
   /// Reads whether the Explorer context menu is installed: the SafeErase sparse
   /// package on Windows 22000+, the file shell verb on older Windows 10.
   /// Null when the state cannot be read.
   /// </summary>
   public static bool? IsContextMenuActive()
   {
      // Builds older than 10240 report the menu as absent rather than unknown.
      if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240))
      {
         return false;
      }
      try
      {
         // From build 22000 the menu is detected through the sparse package; earlier builds check
         // the registry verb. A null result means the check threw an exception.
         return OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)
            ? HasContextMenuPackage()
            : HasClassicContextMenu();
      }
      catch (Exception ex)
      {
         CommonUtilities.LogException(ex);
         return null;
      }
   }

   [SupportedOSPlatform("windows10.0.10240")]
   private static bool HasContextMenuPackage()
   {
      // An empty user security ID means the current user's packages. The match is only by package
      // name, case-insensitively.
      foreach (Package pkg in new PackageManager().FindPackagesForUser(string.Empty))
      {
         if (pkg.Id.Name.Equals(ContextMenuPackageName, StringComparison.OrdinalIgnoreCase))
         {
            return true;
         }
      }
      return false;
   }

   private static bool HasClassicContextMenu()
   {
      using RegistryKey key = Registry.LocalMachine.OpenSubKey(ClassicFileVerbKey);
      // The verb counts as present only when it has a non-empty ExplorerCommandHandler string.
      return key?.GetValue("ExplorerCommandHandler") is string handler && handler.Length > 0;
   }

   /// <summary>
   /// Installs or removes the Explorer context menu by running the setup helper
   /// elevated with the install or uninstall argument.
   /// Returns true when the helper finished with exit code 0.
   /// </summary>
   public static bool SetContextMenu(bool active)
   {
      try
      {
         // Returns false without prompting when the helper executable is missing.
         string oosea = Path.Combine(AppContext.BaseDirectory, SharedGlobals.OOSEAExecutableName);
         if (!File.Exists(oosea))
         {
            return false;
         }
         System.Diagnostics.Process process = ProcessManager.StartProcess(oosea, new ProcessManager.Parameters
         {
            RunAsAdmin = true,
            Args = [active ? CommandLineArgs.InstallCommandLineArgument : CommandLineArgs.UninstallCommandLineArgument]
         });
         // Waits for the elevated helper so its exit code can be read. A null process means it did
         // not start, for example when elevation was refused.
         process?.WaitForExit();
         return process != null && process.ExitCode == 0;
      }
      catch (Exception ex)
      {
         CommonUtilities.LogException(ex);
         return false;
      }
   }

   private const string RecycleBinShellKey = "SOFTWARE\\Classes\\CLSID\\{645FF040-5081-101B-9F08-00AA002F954E}\\Shell\\SafeErase";

   /// <summary>
   /// Whether the Recycle-Bin empty context-menu verb is installed, under
   /// HKLM/SOFTWARE/Classes/CLSID/{645FF040-5081-101B-9F08-00AA002F954E}\Shell\SafeErase.
   /// </summary>
   public static bool IsRecycleBinMenuActive()
   {
      try
      {
         using RegistryKey key = Registry.LocalMachine.OpenSubKey(RecycleBinShellKey + "\\command");
         // Reads the default value of the command subkey. A failed read counts as inactive rather
         // than unknown.
         return key?.GetValue(null) is string cmd && cmd.Length > 0;
      }
      catch (Exception ex)
      {
         CommonUtilities.LogException(ex);
         return false;
      }
   }

   /// <summary>
   /// Installs or removes the Recycle-Bin empty context-menu verb under HKLM.
   /// Requires administrator rights for both; returns false without them.
   /// True on success.
   /// </summary>
   public static bool SetRecycleBinMenu(bool active)
   {
      // Both installing and removing write under HKLM, so without administrator rights this
      // returns false before trying.
      if (!CommonUtilities.UserIsAdministrator)
      {
         return false;
      }
      try
      {
         if (!active)
         {
            // Removes the whole verb key, including its command subkey. Removing a verb that is
            // already absent still counts as success.
            Registry.LocalMachine.DeleteSubKeyTree(RecycleBinShellKey, throwOnMissingSubKey: false);
            return true;
         }
         // /SILENT /EMPTYREC - the empty-Recycle-Bin entry point.
         string oosea = Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, SharedGlobals.AppBaseName + ".exe");
         using RegistryKey root = Registry.LocalMachine.CreateSubKey(RecycleBinShellKey);
         // The default value of the verb key is the menu text shown in the Recycle Bin menu.
         root.SetValue(null, Strings.Tools_RecycleBin_MenuText);
         using RegistryKey command = root.CreateSubKey("command");
         command.SetValue(null, $"\"{oosea}\" /SILENT /EMPTYREC");
         return true;
      }
      catch (Exception ex)
      {
         CommonUtilities.LogException(ex);
         return false;
      }
   }
}
