/*
 * Installs, removes or restarts the parts of SafeErase that need administrator rights, chosen by
 * the first command-line argument: /INSTALL, /UNINSTALL or /RESTART. On install, Windows 11 gets
 * the context menu package, a package with the executable's folder as its external location,
 * staged and provisioned for all users and then added for the current user. Older systems instead
 * get the COM shell extension registered through regsvr32. Install and uninstall both end by
 * resetting the install folder's permissions and owner. /RESTART stops and then starts the agent
 * service. Most failures are written to the Application event log and do not change the exit code.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Microsoft.Win32;
using MelsaRa.SafeErase.Function.Platform;
using System.Security.Principal;
using System.ServiceProcess;
using Windows.Foundation;
using Windows.Management.Deployment;
using WinApplicationModelPackage = Windows.ApplicationModel.Package;

namespace MelsaRa.SafeErase.UAC
{
  internal class Program
  {
    #region Properties

    /// <summary>
    /// Null when the main module can't be read, and then every path derived from it is null too.
    /// </summary>
    public static string? ExecutablePath => Process.GetCurrentProcess().MainModule?.FileName;

    public static string? ExecutableFolder => ExecutablePath == null ? null : Path.GetDirectoryName(ExecutablePath);
    public static bool IsAnAdministrator
    {
      get
      {
        // The role check runs once per process and is cached in _isAdministrator.
        if (!_isAdministrator.HasValue)
        {
          WindowsPrincipal principal = new(WindowsIdentity.GetCurrent());
          _isAdministrator = principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        return Convert.ToBoolean(_isAdministrator);
      }
    }

    #endregion

    private const string ContextMenuDllName = "MelsaRa.SafeErase.ContextMenu.comhost.dll";
    /// <summary>
    /// Kept apart from -1 (not an administrator) and 1 (no argument) so a caller can tell a failed
    /// restart from a bad call.
    /// </summary>
    private const int RestartFailedExitCode = 2;
    private const string AgentServiceName = "VelmeLioAgent";
    private static bool? _isAdministrator;

    /// <summary>
    /// Windows 11 (10.0.22000) and later get the context menu package. Older systems get the classic
    /// shell extension.
    /// </summary>
    private static bool UseClassicContextMenu => !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);

    private static void InstallContextMenu()
    {
      // Each branch first removes the other mechanism, so an upgrade across the Windows 11
      // boundary doesn't leave two context menu entries.
      if (UseClassicContextMenu)
      {
        RemovePackage();
        RegisterClassicContextMenu(register: true);
      }
      else
      {
        RegisterClassicContextMenu(register: false);
        AddPackage();
      }
    }

    /// <summary>
    /// Removes both mechanisms whatever the Windows version, because either one may have been
    /// installed before.
    /// </summary>
    private static void UninstallContextMenu()
    {
      RemovePackage();
      RegisterClassicContextMenu(register: false);
    }

    private static void RegisterClassicContextMenu(bool register)
    {
      var folder = ExecutableFolder;
      // A missing folder or comhost DLL is silently treated as nothing to register or unregister.
      if (folder == null)
        return;
      var library = Path.Combine(folder, ContextMenuDllName);
      if (!File.Exists(library))
        return;
      try
      {
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "regsvr32.exe"))
        {
          UseShellExecute = false,
          CreateNoWindow = true
        };
        // /s keeps regsvr32 from showing message boxes, and /u makes it unregister instead of
        // register.
        startInfo.ArgumentList.Add("/s");
        if (!register)
          startInfo.ArgumentList.Add("/u");
        startInfo.ArgumentList.Add(library);
        using var process = Process.Start(startInfo);
        if (process == null)
          return;
        // A timeout is logged for both directions, but a nonzero exit code only when registering;
        // a failed unregister goes unreported.
        if (!process.WaitForExit(TimeSpan.FromSeconds(30)))
          EventLog.WriteEntry("MelsaRa SafeErase UAC", $"regsvr32 {(register ? "" : "/u ")}did not finish", EventLogEntryType.Error);
        else if (process.ExitCode != 0 && register)
          EventLog.WriteEntry("MelsaRa SafeErase UAC", $"Failed to register the context menu: regsvr32 exit code {process.ExitCode}", EventLogEntryType.Error);
      }
      catch (Exception ex)
      {
        EventLog.WriteEntry("MelsaRa SafeErase UAC", $"Failed to {(register ? "register" : "unregister")} the context menu: {ex.Message}", EventLogEntryType.Error);
      }
    }

    private static string? PackagePath => ExecutableFolder == null ? null : Path.Combine(ExecutableFolder, ContextMenuPackage.FileName);

    private static void AddPackage()
    {
      // Earlier versions return before any package work, so the SupportedOSPlatform requirement of
      // ProvisionPackage holds.
      if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041) || ExecutableFolder == null)
        return;
      var path = PackagePath;
      if (path == null || !File.Exists(path))
        return;
      var packageManager = new PackageManager();
      var packageUri = new Uri(path);
      var externalLocation = new Uri(ExecutableFolder);
      // Stage and provision first, then add the package for the current user.
      var provisioned = ProvisionPackage(packageManager, packageUri, externalLocation, path);
      try
      {
        AddPackageOptions packageOptions = new()
        {
          ExternalLocationUri = externalLocation,
          StubPackageOption = StubPackageOption.InstallFull,
          DeferRegistrationWhenPackagesAreInUse = true
        };
        // Runs even when provisioning failed, so the current user still gets the menu; the flag
        // written afterwards then records false.
        WaitForDeployment(packageManager.AddPackageByUriAsync(packageUri, packageOptions), "add the package");
      }
      catch (Exception ex)
      {
        EventLog.WriteEntry("MelsaRa SafeErase UAC", $"Failed to add package: {ex.Message}", EventLogEntryType.Error);
      }
      // True writes the DWORD value 1, and false deletes the value, which also clears a flag left
      // by an earlier install.
      SetProvisionedForAllUsers(provisioned);
    }

    /// <summary>
    /// Stages the package with the installation folder as its external location. It then provisions
    /// the package family for all users and returns true when provisioning succeeded.
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    private static bool ProvisionPackage(PackageManager packageManager, Uri packageUri, Uri externalLocation, string packagePath)
    {
      try
      {
        // Provisioning needs the family name, which comes from the manifest inside the package
        // file rather than from the installed package.
        var familyName = ContextMenuPackage.GetFamilyName(packagePath);
        if (familyName == null)
        {
          EventLog.WriteEntry("MelsaRa SafeErase UAC", $"Failed to provision the package: no identity in {packagePath}", EventLogEntryType.Error);
          return false;
        }
        var stageOptions = new StagePackageOptions
        {
          ExternalLocationUri = externalLocation,
          StubPackageOption = StubPackageOption.InstallFull
        };
        // The staging result is not checked; only the provisioning result decides the return
        // value.
        WaitForDeployment(packageManager.StagePackageByUriAsync(packageUri, stageOptions), "stage the package");
        return WaitForDeployment(packageManager.ProvisionPackageForAllUsersAsync(familyName), "provision the package for all users");
      }
      catch (Exception ex)
      {
        EventLog.WriteEntry("MelsaRa SafeErase UAC", $"Failed to provision the package: {ex.Message}", EventLogEntryType.Error);
        return false;
      }
    }

    /// <summary>
    /// Removes the context menu package for all users. First it deprovisions every provisioned family
    /// of the package. Then it removes every installed or provisioned package with the package's name,
    /// and with the package file's publisher when that is known.
    /// </summary>
    private static void RemovePackage()
    {
      if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
        return;
      // The flag is cleared before any removal, so it is gone even if the later steps fail.
      SetProvisionedForAllUsers(provisioned: false);
      var packageManager = new PackageManager();
      // Null when the package file or its identity can't be read; packages then match by name
      // alone, whatever their publisher.
      var publisherId = GetPublisherIdOfPackageFile();

      // Case-insensitive sets collapse a package found both installed and provisioned into a
      // single removal.
      HashSet<string> fullNames = new(StringComparer.OrdinalIgnoreCase);
      try
      {
        foreach (var package in packageManager.FindPackages())
        {
          if (IsContextMenuPackage(package, publisherId))
            fullNames.Add(package.Id.FullName);
        }
      }
      catch (Exception ex)
      {
        EventLog.WriteEntry("MelsaRa SafeErase UAC", $"Failed to find the packages: {ex.Message}", EventLogEntryType.Error);
      }

      HashSet<string> familyNames = new(StringComparer.OrdinalIgnoreCase);
      try
      {
        foreach (var package in packageManager.FindProvisionedPackages())
        {
          if (IsContextMenuPackage(package, publisherId))
          {
            familyNames.Add(package.Id.FamilyName);
            fullNames.Add(package.Id.FullName);
          }
        }
      }
      catch (Exception ex)
      {
        EventLog.WriteEntry("MelsaRa SafeErase UAC", $"Failed to find the provisioned packages: {ex.Message}", EventLogEntryType.Error);
      }

      // Families are deprovisioned before packages are removed for all users. Each step logs its
      // own failure and the loop goes on with the rest.
      foreach (var familyName in familyNames)
      {
        try
        {
          WaitForDeployment(packageManager.DeprovisionPackageForAllUsersAsync(familyName), "deprovision the package");
        }
        catch (Exception ex)
        {
          EventLog.WriteEntry("MelsaRa SafeErase UAC", $"Failed to deprovision the package: {ex.Message}", EventLogEntryType.Error);
        }
      }

      foreach (var fullName in fullNames)
      {
        try
        {
          WaitForDeployment(packageManager.RemovePackageAsync(fullName, RemovalOptions.RemoveForAllUsers), "remove the package for all users");
        }
        catch (Exception ex)
        {
          EventLog.WriteEntry("MelsaRa SafeErase UAC", $"Failed to remove package: {ex.Message}", EventLogEntryType.Error);
        }
      }
    }

    [SupportedOSPlatform("windows10.0.10240")]
    private static bool IsContextMenuPackage(WinApplicationModelPackage package, string? publisherId)
    {
      // For example, with publisherId null, any package named SafeErase in any case matches; with
      // an id, the package's PublisherId has to equal it too.
      return package.Id.Name.Equals(ContextMenuPackage.DefaultName, StringComparison.OrdinalIgnoreCase) &&
             (publisherId == null || package.Id.PublisherId.Equals(publisherId, StringComparison.OrdinalIgnoreCase));
    }

    private static string? GetPublisherIdOfPackageFile()
    {
      try
      {
        // Any read error, such as a damaged archive or bad XML, is logged as a warning and treated
        // as an unknown publisher.
        var identity = PackagePath == null ? null : ContextMenuPackage.ReadIdentity(PackagePath);
        return identity == null ? null : ContextMenuPackage.GetPublisherId(identity.Value.Publisher);
      }
      catch (Exception ex)
      {
        EventLog.WriteEntry("MelsaRa SafeErase UAC", $"Failed to read the package identity: {ex.Message}", EventLogEntryType.Warning);
        return null;
      }
    }

    /// <summary>
    /// Records under the app's HKLM key whether the context menu package is provisioned for all users.
    /// </summary>
    private static void SetProvisionedForAllUsers(bool provisioned)
    {
      try
      {
        // The 64-bit view means the value lands in the same HKLM location whether this process
        // runs as 32-bit or 64-bit.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        if (provisioned)
        {
          using var key = baseKey.CreateSubKey(ContextMenuPackage.AllUsersKey)!;
          key.SetValue(ContextMenuPackage.AllUsersValueName, 1, RegistryValueKind.DWord);
        }
        else
        {
          // When the key doesn't exist, key is null and nothing is deleted.
          using var key = baseKey.OpenSubKey(ContextMenuPackage.AllUsersKey, writable: true);
          key?.DeleteValue(ContextMenuPackage.AllUsersValueName, throwOnMissingValue: false);
        }
      }
      catch (Exception ex)
      {
        EventLog.WriteEntry("MelsaRa SafeErase UAC", $"Failed to {(provisioned ? "set" : "delete")} {ContextMenuPackage.AllUsersValueName}: {ex.Message}", EventLogEntryType.Error);
      }
    }

    /// <summary>
    /// Waits for an asynchronous package operation and returns true when it completed successfully.
    /// Errors are logged with DeploymentResult.ErrorText when it is available, and otherwise with the
    /// AsyncInfo error. Such errors, like timeouts, count as not successful.
    /// </summary>
    [SupportedOSPlatform("windows10.0.10240")]
    private static bool WaitForDeployment(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation, string what)
    {
      using ManualResetEvent completed = new(initialState: false);
      // The WinRT callback signals the event, which turns the asynchronous operation into a
      // blocking wait bounded by DeploymentTimeout.
      operation.Completed = (_, _) => completed.Set();
      // After a timeout the method stops waiting and returns false.
      if (!completed.WaitOne(DeploymentTimeout))
      {
        EventLog.WriteEntry("MelsaRa SafeErase UAC", $"Timed out after {DeploymentTimeout.TotalSeconds} s waiting to {what}", EventLogEntryType.Warning);
        return false;
      }
      // ErrorText from the DeploymentResult is preferred; when there is none, the message of the
      // operation's error code is used.
      if (operation.Status == AsyncStatus.Error)
        EventLog.WriteEntry("MelsaRa SafeErase UAC", $"Failed to {what}: {operation.GetResults()?.ErrorText ?? operation.ErrorCode?.Message}", EventLogEntryType.Error);
      // A Canceled operation is also reported as not successful, but without a log entry.
      return operation.Status == AsyncStatus.Completed;
    }

    /// <summary>
    /// Applies the install folder's permissions and sets its owner. Errors are logged.
    /// </summary>
    private static void ProtectInstallFolder()
    {
      var folder = ExecutableFolder;
      if (folder == null)
        return;
      try
      {
        // Each step has its own try, so the owner is still set when applying the permissions
        // fails, and the other way round.
        InstallFolderProtection.Protect(folder);
      }
      catch (Exception ex)
      {
        EventLog.WriteEntry("MelsaRa SafeErase UAC", $"Failed to protect the installation folder: {ex.Message}", EventLogEntryType.Error);
      }
      try
      {
        InstallFolderProtection.SetOwner(folder);
      }
      catch (Exception ex)
      {
        EventLog.WriteEntry("MelsaRa SafeErase UAC", $"Failed to set the owner of the installation folder: {ex.Message}", EventLogEntryType.Error);
      }
    }

    static int Main(string[] args)
    {
      // Without administrator rights nothing is attempted and -1 is returned.
      if (IsAnAdministrator == false)
        return -1;
      if (args.Length <= 0)
        return 1;
      var commandLine = args[0];
      if (commandLine.Equals("/RESTART", StringComparison.CurrentCultureIgnoreCase))
      {
        // The start is attempted even when the stop failed, so the service isn't left stopped;
        // either failure gives exit code 2.
        var stopped = AgentControl(start: false);
        var started = AgentControl(start: true);
        if (!stopped || !started)
          return RestartFailedExitCode;
      }
      // Only one of these comparisons can match, so a successful /RESTART reaches the final return
      // 0. Unknown commands also return 0.
      if (commandLine.Equals("/INSTALL", StringComparison.CurrentCultureIgnoreCase))
      {
        InstallContextMenu();
        ProtectInstallFolder();
      }
      if (commandLine.Equals("/UNINSTALL", StringComparison.CurrentCultureIgnoreCase))
      {
        UninstallContextMenu();
        ProtectInstallFolder();
      }
      return 0;
    }

    /// <summary>
    /// Each package operation gets its own two minute wait, so a removal over several packages can
    /// take several times that long.
    /// </summary>
    private static readonly TimeSpan DeploymentTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan AgentControlTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Starts or stops the agent service and waits until it reaches that state. Returns false when the
    /// service is missing or the change failed.
    /// </summary>
    private static bool AgentControl(bool start)
    {
      // The controller is disposed when the method returns, on every path.
      using var agent = GetAgent();
      if (agent == null)
      {
        LogAgentControlError($"Service {AgentServiceName} not found");
        return false;
      }
      var target = start ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
      try
      {
        // Refresh reads the service's current status, so the target check below doesn't act on a
        // cached value.
        agent.Refresh();
        if (agent.Status == target)
          return true;
        // A transition already running toward the target isn't requested again; for example,
        // starting a service in StartPending just waits for Running.
        if (!start && agent.Status != ServiceControllerStatus.StopPending)
          agent.Stop();
        else if (start && agent.Status != ServiceControllerStatus.StartPending)
          agent.Start();
        // If the state isn't reached within 30 seconds, WaitForStatus throws and the catch below
        // returns false.
        agent.WaitForStatus(target, AgentControlTimeout);
        return true;
      }
      catch (Exception ex)
      {
        LogAgentControlError($"Failed to {(start ? "start" : "stop")} the service {AgentServiceName}: {ex.Message}");
        return false;
      }
    }

    // Logging failures are ignored so that they never change the exit code.
    private static void LogAgentControlError(string message)
    {
      try
      {
        EventLog.WriteEntry("MelsaRa SafeErase UAC", message, EventLogEntryType.Error);
      }
      catch
      {
      }
    }

    private static ServiceController? GetAgent()
    {
      try
      {
        // Service names are compared case-insensitively, and any error while listing services
        // counts as the service not being found.
        return ServiceController.GetServices().FirstOrDefault(q => q.ServiceName.Equals(AgentServiceName, StringComparison.OrdinalIgnoreCase));
      }
      catch
      {
        return null;
      }
    }
  }
}
