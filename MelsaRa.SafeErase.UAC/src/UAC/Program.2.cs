/*
 * Runs elevated with one command-line switch. It restarts an agent Windows service, or installs or
 * uninstalls a context-menu integration and then locks down the executable's folder. Builds before
 * 10.0.22000 get a COM DLL registered through regsvr32, and later builds get an MSIX package.
 * Install first removes whichever mechanism doesn't apply, so only one is active. Package
 * operations are asynchronous and are waited on with a timeout, and failures go to the event log,
 * not the exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Security.Principal;
using System.Threading;
using Windows.Foundation;
using Windows.Management.Deployment;
using MelsaRa.SafeErase.Function.Platform;

namespace MelsaRa.SafeErase.UAC
{
    internal class Program
    {
        private const string ContextMenuDllName = "MelsaRa.SafeErase.ContextMenu.Native.dll";

        private const string AgentServiceName = "VelmeLioAgent";

        /// <summary>
        /// Result of the administrator check, cached; null until IsAnAdministrator first runs.
        /// </summary>
        private static bool? _isAdministrator;

        /// <summary>
        /// Upper bound for WaitForDeployment; an add or remove still running after two minutes is
        /// logged as a warning and not cancelled here.
        /// </summary>
        private static readonly TimeSpan DeploymentTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Both properties are null when the main module path can't be read, and every caller then
        /// skips its work.
        /// </summary>
        public static string ExecutablePath => Process.GetCurrentProcess()?.MainModule?.FileName;
        public static string ExecutableFolder => ExecutablePath == null ? null : Path.GetDirectoryName(ExecutablePath);

        /// <summary>
        /// Builds below 10.0.22000 use the regsvr32 registration; that build and later use the
        /// package.
        /// </summary>
        private static bool UseClassicContextMenu => !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0);

        private static void InstallContextMenu()
        {
            // The package is removed before registering, so the two mechanisms are not both
            // active.
            if (UseClassicContextMenu)
            {
                RemovePackage();
                RegisterClassicContextMenu(true);
                return;
            }

            RegisterClassicContextMenu(false);
            AddPackage();
        }

        private static void UninstallContextMenu()
        {
            RemovePackage();
            RegisterClassicContextMenu(false);
        }

        /// <summary>
        /// True registers and false unregisters; nothing happens when the DLL isn't beside the
        /// executable.
        /// </summary>
        private static void RegisterClassicContextMenu(bool register)
        {
            if (ExecutableFolder == null)
                return;

            string dllPath = Path.Combine(ExecutableFolder, ContextMenuDllName);
            if (!File.Exists(dllPath))
                return;

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "regsvr32.exe"))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                // /s suppresses regsvr32's dialogs; unregistering gives the arguments "/s /u
                // <dllPath>".
                psi.ArgumentList.Add("/s");
                if (!register)
                    psi.ArgumentList.Add("/u");
                psi.ArgumentList.Add(dllPath);

                using (Process process = Process.Start(psi))
                {
                    if (process == null)
                        return;
                    // A process still running after 30 seconds is logged but not killed; a nonzero
                    // exit code is logged only when registering.
                    if (!process.WaitForExit(TimeSpan.FromSeconds(30)))
                    {
                        EventLog.WriteEntry("MelsaRa SafeErase UAC", "regsvr32 " + (register ? "" : "/u ") + "did not finish", EventLogEntryType.Error);
                    }
                    else if (process.ExitCode != 0 && register)
                    {
                        // A failed registration leaves no entry in the context menu
                        // and nothing else to show for it.
                        EventLog.WriteEntry("MelsaRa SafeErase UAC", $"Failed to register the context menu: regsvr32 exit code {process.ExitCode}", EventLogEntryType.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("MelsaRa SafeErase UAC", "Failed to " + (register ? "register" : "unregister") + " the context menu: " + ex.Message, EventLogEntryType.Error);
            }
        }

        private static void AddPackage()
        {
            // The package is added only on build 19041 or later, and only when the executable
            // folder is known.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0) || ExecutableFolder == null)
                return;

            string packagePath = Path.Combine(ExecutableFolder, "ContextMenu.msix");
            if (!File.Exists(packagePath))
                return;

            try
            {
                PackageManager packageManager = new PackageManager();
                // ExternalLocationUri ties the package to the unpackaged files in the executable
                // folder, which is why that folder is passed.
                AddPackageOptions options = new AddPackageOptions
                {
                    ExternalLocationUri = new Uri(ExecutableFolder),
                    StubPackageOption = StubPackageOption.InstallFull,
                    DeferRegistrationWhenPackagesAreInUse = true,
                };
                WaitForDeployment(packageManager.AddPackageByUriAsync(new Uri(packagePath), options), "add the package");
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("MelsaRa SafeErase UAC", "Failed to add package: " + ex.Message, EventLogEntryType.Error);
            }
        }

        private static void RemovePackage()
        {
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0))
                return;

            PackageManager packageManager = new PackageManager();
            // Every installed package is checked; those whose name equals "SafeErase" exactly
            // (case-sensitive) are removed, and a failure on one is logged before the loop moves
            // on.
            foreach (Windows.ApplicationModel.Package package in packageManager.FindPackages())
            {
                try
                {
                    if (!package.Id.Name.Equals("SafeErase"))
                        continue;

                    WaitForDeployment(packageManager.RemovePackageAsync(package.Id.FullName), "remove the package");
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("MelsaRa SafeErase UAC", "Failed to remove package: " + ex.Message, EventLogEntryType.Error);
                }
            }
        }

        [SupportedOSPlatform("windows10.0.10240")]
        private static void WaitForDeployment(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation, string what)
        {
            using ManualResetEvent completed = new ManualResetEvent(false);
            // The Completed handler sets the event, and WaitOne blocks this thread until then or
            // until the timeout.
            operation.Completed = (_, _) => completed.Set();

            if (!completed.WaitOne(DeploymentTimeout))
            {
                EventLog.WriteEntry("MelsaRa SafeErase UAC", $"Timed out after {DeploymentTimeout.TotalSeconds} s waiting to {what}", EventLogEntryType.Warning);
                return;
            }

            // The message prefers the deployment result's ErrorText and falls back to the
            // ErrorCode exception message.
            if (operation.Status == AsyncStatus.Error)
                EventLog.WriteEntry("MelsaRa SafeErase UAC", "Failed to " + what + ": " + (operation.GetResults()?.ErrorText ?? operation.ErrorCode?.Message), EventLogEntryType.Error);
        }

        /// <summary>
        /// Runs after both install and uninstall; errors such as denied access are logged, not
        /// thrown, so Main still returns 0.
        /// </summary>
        private static void ProtectInstallFolder()
        {
            if (ExecutableFolder == null)
                return;

            try
            {
                InstallFolderProtection.Protect(ExecutableFolder);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("MelsaRa SafeErase UAC", "Failed to protect the installation folder: " + ex.Message, EventLogEntryType.Error);
            }
        }

        private static int Main(string[] args)
        {
            // Returns -1 when not elevated, 1 when no argument is given, and 0 otherwise,
            // including for unrecognised arguments.
            if (!IsAnAdministrator)
                return -1;

            if (args.Length == 0)
                return 1;

            // A restart is a stop followed by a start, each waiting up to 30 seconds.
            if (args[0].Equals("/RESTART", StringComparison.CurrentCultureIgnoreCase))
            {
                AgentControl(false);
                AgentControl(true);
            }
            else
            {
                // Matching ignores case under the current culture, so "/install" also selects this
                // branch.
                if (args[0].Equals("/INSTALL", StringComparison.CurrentCultureIgnoreCase))
                {
                    InstallContextMenu();
                    ProtectInstallFolder();
                }

                if (args[0].Equals("/UNINSTALL", StringComparison.CurrentCultureIgnoreCase))
                {
                    UninstallContextMenu();
                    ProtectInstallFolder();
                }
            }

            return 0;
        }

        /// <summary>
        /// Every exception is swallowed, so a failed stop (for example, a service already stopped)
        /// still goes on to the start attempt.
        /// </summary>
        private static void AgentControl(bool start)
        {
            ServiceController agent = GetAgent();
            if (agent == null) return;

            try
            {
                if (!start)
                {
                    agent.Stop();
                    agent.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
                else
                {
                    agent.Start();
                    agent.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
            }
            catch
            {
            }
        }

        private static ServiceController GetAgent()
        {
            try
            {
                // Names are compared ordinally, ignoring case; the result is null when no service
                // matches or the listing throws.
                return ServiceController.GetServices()
                    .FirstOrDefault(q => q.ServiceName.Equals(AgentServiceName, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets a value that determines if the current process is running as an administrator.
        /// </summary>
        public static bool IsAnAdministrator
        {
            get
            {
                // After the first call the cached value is returned without reading the token
                // again.
                if (_isAdministrator.HasValue)
                    return Convert.ToBoolean(_isAdministrator);

                WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                // Under UAC, an unelevated token of an administrator account reports false here,
                // so Main exits with -1 unless the process runs elevated.
                _isAdministrator = principal.IsInRole(WindowsBuiltInRole.Administrator);

                return Convert.ToBoolean(_isAdministrator);
            }
        }
    }
}
