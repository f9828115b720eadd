using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Threading.Tasks;
using MelsaRa.License.ClientLib;
using MelsaRa.License.ClientLib.Crypto;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Windows;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Agent;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Agent.Executors;
using MelsaRa.SafeErase.Function.Agent.Models;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Licensing;
using MelsaRa.SafeErase.WinApp.UI;
using MelsaRa.SafeErase.WinApp.UI.Fortress;
using MelsaRa.SafeErase.WinApp.UI.QuickErase;
using MelsaRa.SafeErase.WinApp.UI.Settings;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.SafeErase.Function.Browser.Configuration;
using MelsaRa.SafeErase.WinApp.Services;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.ComponentModel;
using System.Collections.Generic;

namespace MelsaRa.SafeErase.WinApp
{
    #region Application
    

    public partial class App : Application
    {
        /// <summary>
        /// Shared by all error paths so that at most one error dialog appears. It is cleared once,
        /// before the instance check.
        /// </summary>
        private bool _unhandledErrorShown = false;

        /// <summary>Whether an unhandled-error dialog is already up; shared with <see cref="Services.GlobalExceptionHandler"/>.</summary>
        internal static bool UnhandledErrorShown { get => ((App)Current)._unhandledErrorShown; set => ((App)Current)._unhandledErrorShown = value; }
        /// <summary>
        /// Set for a silent-mode start and cleared when the quick window hands over to the main
        /// window.
        /// </summary>
        private bool _closeMeWhenFinishClicked = false;

        public static IReadOnlyList<string> AvailableLocalizations { get; private set; } = Array.Empty<string>();

        /// <summary>Windows error code for an elevation request a user declined.</summary>
        private const int ERROR_CANCELLED = 1223;

        /// <summary>
        /// Bounds the restart handshake wait to 30 s, so an unanswered consent prompt cannot hold
        /// this process.
        /// </summary>
        private static readonly TimeSpan ParentReadTimeout = TimeSpan.FromSeconds(30);

        private static readonly bool AppLogEnabled = true;

        private static readonly int AppLogLevel = 20; //Info
        
        private MainWindow MainWnd = null;
        private MelsaRa.SafeErase.Function.Configuration.ContextMenuFunction _contextMenuFunction = ContextMenuFunction.None;
        private QuickEraseWindow? QuickWnd = null;

        private string[] Args;

        public static SplashWindow? StaticSplash = null;

        private void ShowSplashScreen()
        {
            StaticSplash = new SplashWindow(Configuration.Globals.SplashWindowSettings,
                                            BasicUserSettings.WindowPosition);
            StaticSplash.Show();
        }

        public void CloseSplashScreen()
        {
            if (StaticSplash != null)
            {
                StaticSplash.Close();
                StaticSplash = null;
            }
        }

        BasicUserSettings BasicUserSettings = new BasicUserSettings();
        AppResourceManager AppResourceManager = new AppResourceManager();
        /// <summary>
        /// A static constructor runs once, before the first App instance exists, so the override is
        /// in place before any control is created.
        /// </summary>
        static App()
        {
            // Make tooltips appear over disabled controls

            ToolTipService.ShowOnDisabledProperty.OverrideMetadata(
                typeof(UIElement),
                new FrameworkPropertyMetadata(true));
        }

        public App()
        {
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            // This handler and App_DispatcherUnhandledException both react to the same dispatcher
            // exception. _unhandledErrorShown and _PendingPowerAction keep the user to one error
            // dialog at most.
            Dispatcher.UnhandledException += OnDispatcherUnhandledException;

            // Einmalige Browser-Strings aus der Resourcen-Quelle einspielen,
            // bevor der erste Browser-Screen erstellt wird.
            BrowserTexts.BrowserNameVersionTemplate = Strings.BrowserNameVersion_Template;
            BrowserTexts.BrowserNameVersionAddTemplate = Strings.BrowserNameVersionAdd_Template;
            BrowserTexts.BrowserChromeBetaName = Strings.BrowserChromeBeta;
            BrowserTexts.BrowserEdgeName = Strings.BrowserEdge;
            BrowserTexts.BrowserEdgeBetaName = Strings.BrowserEdgeBeta;
            BrowserTexts.BrowserInternetExplorerName = Strings.BrowserInternetExplorer;
            app = this;
        }

        private static Application app;
        
        public static bool StartProcess(string fileName, string workingDirectory, bool restartService, bool useCompatMode, string[] arguments)
        {
            try
            {
                if (fileName == null)
                    return false;

                // Launch provenance is forwarded on every relaunch (CompatMode flows
                // through the same path). A confirmed erase is not propagated.
                var args = CommandLineArgs.BuildRestartArguments(
                    LaunchOrigin.ForRestart(ConfirmedErase.ForRestart(arguments, null)),
                    restartService,
                    useCompatMode);

                // Verb is only honoured when UseShellExecute is true, so runas depends on it.
                Process proc = new Process() { StartInfo = { FileName = fileName, WorkingDirectory = workingDirectory, Arguments = args, UseShellExecute = true } };

                if (restartService)
                    proc.StartInfo.Verb = @"runas";

                proc.Start();

                // Set only after the new process has started, so the file list is kept when this
                // process exits.
                ContextMenuFileList.KeepOnExit = true;
                return true;
            }
            catch
            {
                // Any failure, including a declined elevation prompt, returns false and leaves
                // this process running.
                return false;
            }
        }

        /// <summary>
        /// Relaunch the running executable and shut this instance down once the
        /// replacement has started. A failed or declined start leaves this process
        /// running.
        /// </summary>
        /// <param name="continueWith">
        /// A confirmed erase for the new program to continue with.
        /// </param>
        public bool RestartApp(bool restartAsAdmin, ConfirmedErase? continueWith = null)
        {
            if (Product.ExecutablePath == null)
                return false;

            Internals.Log?.Info("Restarting app" + (continueWith != null ? ", the new program continues with the confirmed erase" : string.Empty));

            // The run's starting point must reach the new program unchanged.
            var forwarded = LaunchOrigin.ForRestart(ConfirmedErase.ForRestart(Args ?? [], continueWith));

            // A context-menu program waits until the replacement has read its
            // parent. Absent for a full window.
            using var handshake = IsContextMenuStart ? RestartHandshake.Begin() : null;

            var path = Product.ExecutablePath;
            var startedProcess = ProcessManager.StartProcess(path, new ProcessManager.Parameters
            {
                RunAsAdmin = restartAsAdmin,
                Args = forwarded.Length > 0
                    ? [CommandLineArgs.BuildCommandLine(forwarded)]
                    : null,
            });

            try
            {
                if (startedProcess == null)
                {
                    Internals.Log?.Warning("Restart failed or was declined: the app keeps running");
                    return false;
                }

                // Set only after a successful start, so the context-menu file list is kept on exit
                // for the new program.
                ContextMenuFileList.KeepOnExit = true;

                // Hold this instance up until the new program has read its parent.
                if (handshake != null)
                    WaitUntilParentRead(handshake);

                SafeShutdown();

                return true;
            }
            finally
            {
                // Disposing the Process only releases this side's handle; the started program
                // keeps running.
                startedProcess?.Dispose();
            }
        }

        /// <summary>
        /// Holds this instance up until the program being started has read its
        /// parent, bounded so a consent prompt the user never answers cannot
        /// wedge shutdown forever. The windows are hidden first.
        /// </summary>
        private void WaitUntilParentRead(RestartHandshake handshake)
        {
            // The wait below blocks the UI thread for up to ParentReadTimeout, so the windows are
            // hidden instead of staying frozen on screen.
            foreach (Window window in Windows)
                window.Hide();

            // Shutdown goes ahead after a timeout too; the new program may still be showing its
            // consent prompt.
            if (handshake.Wait(ParentReadTimeout))
                Internals.Log?.Info("Restart: the new program has read its parent");
            else
                Internals.Log?.Warning(
                    $"Restart: the new program did not read its parent within {ParentReadTimeout.TotalSeconds:0} s, ending anyway");
        }

        /// <summary>
        /// Restarts the runtime monitoring service in place and checks through
        /// <see cref="AgentStatusChecker"/> whether it is running afterwards.
        /// </summary>
        public static ServiceRestartResult RestartService()
        {
            try
            {
                // AppContext.BaseDirectory ends with a separator, so GetDirectoryName only removes
                // it: "C:\App\" gives "C:\App".
                var appDir = Path.GetDirectoryName(AppContext.BaseDirectory);
                if (appDir == null)
                    return ServiceRestartResult.Failed;

                var serviceExe = Path.Combine(appDir, SharedGlobals.DALRIVIKExecutableName);

                // The service accepts this verb only from an elevated caller.
                var psi = new ProcessStartInfo
                {
                    FileName = serviceExe,
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = appDir,
                    Arguments = CommandLineArgs.RestartCommandLineArgument + " " + SharedGlobals.ApplicationName,
                };

                // With UseShellExecute, Process.Start can return null without throwing; that
                // counts as failed.
                using var process = Process.Start(psi);
                if (process == null)
                    return ServiceRestartResult.Failed;

                // There is no time limit: the calling thread is blocked until the service
                // executable exits.
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    Internals.Log?.Warning($"Restarting the service failed, exit code {process.ExitCode}");
                    return ServiceRestartResult.Failed;
                }

                // Exit code 0 alone is not taken as success; the agent must also be found running.
                return AgentStatusChecker.IsAgentRunning()
                    ? ServiceRestartResult.Restarted
                    : ServiceRestartResult.Failed;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ERROR_CANCELLED)
            {
                Internals.Log?.Info("Restarting the service: administrator rights refused");
                return ServiceRestartResult.Cancelled;
            }
            catch (Exception ex)
            {
                Internals.Log?.Warning(ex, "Restarting the service failed");
                return ServiceRestartResult.Failed;
            }
        }

        /// <summary>
        /// What asking the service to restart came to. Cancelled means the user
        /// refused the administrator rights.
        /// </summary>
        public enum ServiceRestartResult
        {
            Restarted,
            Cancelled,
            Failed,
        }


        /// <summary>
        /// Settings are initialized first because the language choice reads them. The order is: the
        /// stored user language, then MediumLanguage, then the install language (only when the user
        /// never set one). ResolveLanguageCode is given "en" as its fallback.
        /// </summary>
        private void InitLanguage()
        {
            // Init UserSettings
            BasicUserSettings.Init(SharedConfig.UserSettings.GetConfigFilename());

            // Build the set of localizations this process can really serve.
            AvailableLocalizations = ResourceLanguageAvailability.GetAvailableLanguageCodes(
                Strings.ResourceManager,
                SharedGlobals.Localizations,
                "en");

            // Determine start language
            string? installLang = BasicUserSettings.IsLanguageNotSet
                ? SharedConfig.InstallLanguage != null
                    ? SettingsBase.ConvertLangCodeToCulture(SharedConfig.InstallLanguage)
                    : null
                : null;

            string language = ResourceLanguageAvailability.ResolveLanguageCode(
                BasicUserSettings.LanguageCulture ?? SharedConfig.MediumLanguage ?? installLang,
                AvailableLocalizations,
                null,
                "en");

            // update all Cultures
            UICulture.SetCurrentCulture(language, null, false);
            FortressModeLanguage.Apply();

            // The engine sets its worker threads to this culture.
            SharedConfig.CurrentCulture = CultureInfo.CurrentUICulture;

            // Replacements once at startup of the program instead of each time they are called
            AppResourceManager.ReplacementTexts replacements = new AppResourceManager.ReplacementTexts();
            // The replacement set is completed with Finish before it is handed to
            // AppResourceManager.
            replacements.AddReplacement("#APPNAME#", SharedGlobals.ApplicationName);
            replacements.AddReplacement("#APPNAMEFULL#", SharedGlobals.ApplicationNameFull);
            replacements.AddReplacement("#REGWIZARD#", SharedGlobals.RegWizardName);
            replacements.AddReplacement("#BLUECON#", SharedGlobals.BlueConName);
            replacements.AddReplacement("#HOMEURI#", SharedGlobals.HomePageURI);
            replacements.AddReplacement("#FORTRESSMODE#", Strings.FortressMode);
            replacements.AddReplacement("#TOTALERASE#", Strings.TotalErase);
            replacements.AddReplacement("#COMPANY#", SharedGlobals.CompanyShortName);
            replacements.Finish();
            AppResourceManager.SetReplacements(replacements);
        }

        /// <summary>
        /// Because this handler is async void, an exception after an await reaches the dispatcher
        /// handlers, not a caller.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            // Initialise global options
            SharedGlobals.Init();

            // The run state: started in Windows PE/RE, this is an offline session: BlueCon for that
            // edition's build, otherwise Fortress mode (its boot entry starts the program there).
            SharedConfig.IsBlueCon = Edition.IsBlueCon && SharedConfig.IsRecoveryEnvironment;
            SharedConfig.IsFortressMode = !Edition.IsBlueCon && SharedConfig.IsRecoveryEnvironment;

            // A BlueCon edition binary launched anywhere other than a BlueCon
            // build stops here, before any licence, log or UI initialisation.
            if (!IsBlueConEditionAllowedHere())
            {
                // Exit code 1 tells whatever launched the process that the edition was blocked.
                Environment.ExitCode = 1;
                Shutdown(1);
                return;
            }

            CryptoClient.PK = SharedGlobals.PK;

            if (AppLogEnabled)
            {
                Internals.Log = new Log();
                Internals.Log?.Initialize(SharedConfig.LoggingFilenamePath, SharedGlobals.ProductShort, AppLogLevel, false, false, true);
            }

            Internals.Log?.Info("#################################### Start Log ############################################");
            Internals.Log?.Info("Init or Deinit Logging");

            // start to read serials out of DMI table in the background
            if (!Edition.IsBlueCon)
                Task.Run(() => FingerPrint.MachineID);

            // Closing the splash or any dialog during startup must not end the program.
            // StartProgram later switches the mode to OnMainWindowClose.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            Args = e.Args;

            var rawCmdLine = Environment.GetCommandLineArgs();
            // Every later CommandLineArgs read depends on this call, starting with
            // PrepareUninstall.
            CommandLineArgs.SetArgs(rawCmdLine);

            // Installer-only maintenance call: remove the Fortress Mode license
            // before an uninstall.
            if (CommandLineArgs.PrepareUninstall)
            {
                // This is handled before language, agent and windows are set up, and the process
                // ends right after it.
                HandlePrepareUninstall();
                Shutdown();
                return;
            }

            // Wire the executor factory: the agent-mode decision derives from
            // argv + own elevation, both known at this point.
            ServiceInterface.Configure(CreateOperationExecutor);

            // Language must be configured before any window is created.
            InitLanguage();

            // Install the in-process system frame.
            if (!SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon)
                SystemFrame.Enable();

            // Detect Context-Menu start
            _contextMenuFunction = ContextMenuStart.Determine(rawCmdLine,
                SharedConfig.IsFortressMode || SharedConfig.IsBlueCon);

            if (IsContextMenuStart)
                ShowStartHint();

            // Why the process is starting, decided once (a restart of this program waits for the
            // process that started it).
            LaunchOrigin.Determine(rawCmdLine);

            // Show Splash-Window only for non-context-menu start
            if (!IsContextMenuStart)
                ShowSplashScreen();

            if (SystemInfo.IsWindowsServer)
            {
                Internals.Log?.Error("Wrong edition on Windows Server: application will be shut down");
                // The start hint is closed first so it does not stay over the error box.
                StartHintWindow.Close();
                MessageBoxEx.Show(Strings.Error_WrongEdition, Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);

                SafeShutdown();
                
                return;
            }

            if (!SharedConfig.Load(false))
            {
                Internals.Log?.Error("Application configuration failed to initialize: application will be shut down");
                StartHintWindow.Close();
                MessageBoxEx.Show(Strings.Error_ConfigurationCouldNotBeLoaded_Msg, Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                SafeShutdown();

                return;
            }

            SharedConfig.UpdatePaths();

            // Has to run after SharedConfig.Load().
            AppClientLicense.UseRememberedUserIDInFortressMode();

            // For a context-menu start, give the window a chance to paint
            // before the rest of the init - which can be slow - runs.
            if (IsContextMenuStart)
            {
                ShowQuickEraseWindow();
                // Yielding at ContextIdle lets the rendering work queued before it run, so the
                // quick window paints before the slow steps below.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ContextIdle);
            }

            // Make sure the agent service is running. Administrators try to start
            // it; everyone else is asked to restart the program.
            bool serviceStartDisabled = AgentStatusService.IsServiceStartDisabled;

            // There are three start paths. The first applies to an administrator, a
            // CommandLineArgs.StartService start or an agent that is already available; it must
            // end with a running agent unless CompatMode is set. The second is an administrator in
            // CompatMode or with service start disabled, which skips the agent. Everyone else is
            // probed without a start and offered an elevated restart.
            if (!serviceStartDisabled &&
                (CommonUtilities.IsStartedAsAdministrator ||
                 CommandLineArgs.StartService ||
                 AgentStatusService.Instance.IsAgentAvailable))
            {
                // Only an administrator may start the service; the other cases of this branch only
                // probe it.
                bool agentRunning = await EnsureAgentRunningAsync(tryStart: CommonUtilities.IsStartedAsAdministrator);
                AgentStatusService.Instance.RefreshStatus();

                // In CompatMode the program carries on without a running agent.
                if (!agentRunning && !CommandLineArgs.CompatMode)
                {
                    Internals.Log?.Error("Agent service is not running after the start attempt: application will be shut down");
                    string msg = string.Format(Strings.AgentError, SharedGlobals.ApplicationName, Strings.AgentError_ServiceNotAvailable);
                    string title = string.Format(Strings.AgentErrorTitle, SharedGlobals.ApplicationName);
                    MessageBoxEx.Show(msg, title, MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current.Shutdown();
                    return;
                }

                LogCommandLine();
            }
            else if (CommonUtilities.IsStartedAsAdministrator && (CommandLineArgs.CompatMode || serviceStartDisabled))
            {
                AgentStatusService.Instance.RefreshStatus();
                LogCommandLine();
            }
            else
            {
                bool autoEnablementStarted = false;
                if (!serviceStartDisabled)
                {
                    autoEnablementStarted = await EnsureAgentRunningAsync(tryStart: false);

                    // Sync AgentStatusService with whatever the probe learned.
                    AgentStatusService.Instance.RefreshStatus();
                }

                if (autoEnablementStarted)
                {
                    // Service is running: proceed with normal startup.
                    LogCommandLine();
                }
                else
                {
                    if (MessageBoxEx.Show(Strings.ServiceNotStarted_AskToRestart_Msg, Strings.ServiceNotStarted_AskToRestart_Title, MessageBoxButton.YesNo, MessageBoxImage.Warning)
                        == MessageBoxResult.Yes)
                    {
                        // Only a context-menu start waits for the relaunch to read its parent. The
                        // handshake is disposed at the end of this block, whether or not the start
                        // succeeded.
                        using var handshake = IsContextMenuStart ? RestartHandshake.Begin() : null;

                        // StartProcess asks for elevation with runas. A declined prompt or a
                        // failed start returns false, and no wait happens.
                        if (StartProcess(CommandLineArgs.StartCmdLine, CommandLineArgs.WorkingDirectory, restartService: true, false, e.Args) && handshake != null)
                            WaitUntilParentRead(handshake);
                    }

                    // This instance ends whether the user answered Yes or No and whether or not
                    // the relaunch started.
                    Application.Current.Shutdown();
                    return;
                }
            }

            // An available agent must speak this program's protocol version.
            if (AgentStatusService.Instance.IsAgentAvailable && !await CheckAgentVersionAsync())
            {
                Application.Current.Shutdown();
                return;
            }

            // Cleared here so that a dialog shown during the steps above does not silence error
            // dialogs from here on.
            _unhandledErrorShown = false;

            // Only one instance of the program may run.
            if (!CheckForPreviousInstance(() =>
                {
                    ErrorForm wnd = new ErrorForm(string.Format(Strings.OtherInstanceOpen, SharedGlobals.ApplicationName));
                    wnd.ShowDialog();
                }))
            {
                Application.Current.Shutdown();
                return;
            }

            Internals.Log?.Info($"AgentStatusService initialized - Agent available: {AgentStatusService.Instance.IsAgentAvailable}");

            // Without an agent, remove free-space leftovers on the local volumes.
            if (!AgentStatusService.Instance.IsAgentAvailable)
                FreeSpaceLeftovers.RemoveFromLocalVolumes();

            // The rest of the start runs on a thread-pool thread, and the UI thread returns to its
            // dispatcher.
            StartAppWorker();
        }

        /// <summary>
        /// Asks the agent for its version. Returns true when there is no answer
        /// or the agent is compatible; returns false after showing the mismatch
        /// message when the agent does not match this program.
        ///
        /// Task.Run because the probe is a synchronous pipe exchange and must not
        /// hold the start path.
        /// </summary>
        private static async Task<bool> CheckAgentVersionAsync()
        {
            // A null result means the agent gave no answer, which lets the start continue.
            var agentVersion = await Task.Run(AgentStatusService.CheckAgentVersion);

            if (agentVersion == null || agentVersion.IsCompatible)
                return true;

            ShowAgentVersionMismatch(agentVersion);
            return false;
        }

        private static void ShowAgentVersionMismatch(AgentVersionInfo agentVersion)
        {
            // Both sides' protocol constants are shown: "version too old" is not
            // something the failure can say about itself.
            Internals.Log?.Error(
                $"Agent protocol version mismatch: agent {agentVersion.AgentVersion ?? "unknown"} uses protocol version {agentVersion.ProtocolVersion}, program {Constants.AssemblyFileVersion} uses protocol version {AgentProtocol.Version}");

            // A ProtocolVersion of 0 and a null AgentVersion are both shown as "?".
            const string unknownVersion = "?";
            string msg = string.Format(
                Strings.AgentError_VersionMismatch,
                SharedGlobals.ApplicationName,
                agentVersion.AgentVersion ?? unknownVersion,
                agentVersion.ProtocolVersion == 0 ? unknownVersion : agentVersion.ProtocolVersion.ToString(),
                Constants.AssemblyFileVersion,
                AgentProtocol.Version);
            string title = string.Format(Strings.AgentErrorTitle, SharedGlobals.ApplicationName);
            MessageBoxEx.Show(msg, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Executor-factory closure: feeds the Fortress Mode, BlueCon, compat-mode,
        /// service-disabled and agent-running flags through
        /// <see cref="AgentStartup.Decide"/> and <see cref="AgentStartup.CreateExecutor"/>.
        /// </summary>
        private static IOperationExecutor CreateOperationExecutor()
            => AgentStartup.CreateExecutor(
                AgentStartup.Decide(
                    SharedConfig.IsFortressMode,
                    SharedConfig.IsBlueCon,
                    CommandLineArgs.CompatMode,
                    AgentStatusService.IsServiceStartDisabled,
                    AgentStatusChecker.IsAgentRunning()),
                AgentStatusChecker.DefaultStartTimeout);

        /// <summary>
        /// Probe + start + wait helper. Returns true when the agent is running.
        /// The agent is only started when tryStart is true.
        /// </summary>
        private static async Task<bool> EnsureAgentRunningAsync(bool tryStart)
        {
            // Fast path without a thread switch when the agent already answers.
            if (AgentStatusChecker.IsAgentRunning())
                return true;

            // The wait blocks, so it runs off the UI thread.
            return await Task.Run(() => AgentStatusChecker.EnsureAgentRunning(tryStart, AgentStatusChecker.DefaultStartTimeout));
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            StartHintWindow.Close();

            // The exception's Message and HResult fill the placeholders of the localized text.
            string message = string.Format(Strings.Main_UnhandledException, e.Exception.Message, e.Exception.HResult);
            Internals.Log?.Error(message, e.Exception);

            // An error may already be shown: do not show a second dialog.
            if (_unhandledErrorShown)
                return;

            _unhandledErrorShown = true;

            // During a reboot or shutdown requested through RequestPowerAction, the error is only
            // logged.
            if (_PendingPowerAction == null)
            {
                string title = $"{SharedGlobals.ApplicationName} {Product.VersionStringComplete}";
                System.Windows.MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static Action? _PendingPowerAction;

        /// <summary>
        /// Runs a Windows reboot or shutdown and closes the application
        /// afterwards. The action is parked in <see cref="_PendingPowerAction"/>
        /// so the <see cref="App_DispatcherUnhandledException"/> handler can
        /// suppress the "unhandled exception" dialog during teardown.
        /// </summary>
        public static void RequestPowerAction(bool restart, bool force = false)
        {
            // The action is stored before it runs, so an exception raised while Windows tears the
            // process down finds it set, and neither dispatcher handler shows a dialog.
            _PendingPowerAction = () =>
            {
                if (restart) {
                    ProcessManager.Restart(force);
                } else {
                    ProcessManager.Shutdown(force);
                }
            };

            _PendingPowerAction();
            // Shutdown must run on the UI thread. Invoke marshals it there from a worker thread
            // and runs it directly when the caller is already on that thread.
            Application.Current.Dispatcher.Invoke(Application.Current.Shutdown);
        }

        /// <summary>
        /// True iff the program was started in silent mode
        /// (<see cref="CommandLineArgs.StartInSilentMode"/>).
        /// </summary>
        public static bool RunInBackground => CommandLineArgs.StartInSilentMode;

        static void LogCommandLine()
        {
            Internals.Log?.Info("init command line args");
            var args = Environment.GetCommandLineArgs();
            if (args?.Length > 0)
            {
                Internals.Log?.Info("StartParameter start");
                foreach (string item in args)
                {
                    Internals.Log?.Info(item);
                }
                Internals.Log?.Info("StartParameter end");
            }
        }

        private static bool CheckForPreviousInstance(Action errorCallback)
        {
            using (Process currentProcess = Process.GetCurrentProcess()) {
                // Instances are matched by process name only, so any process with this
                // executable's name counts. The first other match ends the search.
                Process[] allProcesses = Process.GetProcessesByName(currentProcess.ProcessName);
                foreach (Process process in allProcesses) {
                    if (currentProcess.Id != process.Id)
                    {
                        // The program that relaunched this one does not count as another instance
                        // if it exits within the wait.
                        if (LaunchOrigin.RestartingProcessId == process.Id && WaitForRestartingProcess(process))
                            continue;

                        errorCallback?.Invoke();

                        if (NativeMethods.IsIconic(process.MainWindowHandle))
                            NativeMethods.ShowWindowAsync(process.MainWindowHandle, NativeMethods.ShowWindowCommands.Restore);

                        NativeMethods.SetForegroundWindow(process.MainWindowHandle);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// True iff the process that restarted this instance has exited within
        /// the wait, so it does not count as another running instance.
        /// </summary>
        private static bool WaitForRestartingProcess(Process restarting)
        {
            try
            {
                // 10_000 ms is a 10 s wait. Past it, the restarting process counts as another
                // running instance.
                if (restarting.WaitForExit(10_000))
                    return true;

                Internals.Log?.Warning("The program that restarted this one is still running");
                return false;
            }
            catch (InvalidOperationException)
            {
                // WaitForExit throws this when the Process object no longer has a process
                // associated with it; that is treated as already exited.
                return true;
            }
            catch (Exception ex)
            {
                Internals.Log?.Warning("Waiting for the restarting program failed: " + ex.Message);
                return false;
            }
        }

        private static bool CheckFolder(string path)
        {
            // Ersten Prüfung ob der Ordner existiert
            if (Directory.Exists(path) || SharedConfig.IsFortressMode)
                return true;

            // Ordner existiert nicht, also versuchen ihn zu erzeugen
            try
            {
                Directory.CreateDirectory(path);

                // Folder could be created from now, so no error has to be signalized
                return true;
            }
            catch (Exception ex)
            {
                // Fehler protokollieren
                Internals.Log?.Error("Failed to create folder: " + path, ex);

                // Check if this is a custom path or the default path
                bool isCustomPath = path != SharedConfig.DefaultReportFolderPath;

                // If this is not a custom path, then we should return FALSE since default path can't be created
                if (!isCustomPath)
                    return false;
                
                // OK, this is a custom path, so try again with the default folder
                path = SharedConfig.DefaultReportFolderPath;
                
                try
                {
                    Directory.CreateDirectory(path);

                    // Folder could be created from now, so no error has to be signalized
                    return true;
                }
                catch (Exception ex2)
                {
                    // Fehler protokollieren
                    Internals.Log?.Error("Failed to create default report folder: " + path, ex2);
                }

                // Still could not create the folder
                return false;
            }
        }

        private void StartAppWorker()
        {
            Internals.Log?.Info("Starte Backgroundworker");
            Task.Run(() =>
            {
                try
                {
                    BackgroundInitialization();
                }
                catch (Exception ex)
                {
                    Internals.Log?.Error("Background initialization failed", ex);

                }
            });
        }

        private void BackgroundInitialization()
        {
            // Init Interface Callback functions for engine First

            ServiceInterface._interfaceCallback = InterfaceCallback;
            ServiceInterface._exceptionCallback = ExceptionHandler;
            
            // A false result stops the background start: no tasks, reports folder or main window
            // follow.
            if (!InitializeOperationExecutor()) 
                return;

            // Instanzen anlegen (jetzt erst, den vorher wird das Compatible-Flag gesetzt)

            Internals.Log?.Info("Instanzen der Tasks anlegen");
            
            CreatingInstances = true;
            try 
            {
                if (IsContextMenuStart)
                {
                    // Only instantiate the one task that the context-menu
                    // selection needs.
                    CreateContextMenuTaskInstance();
                }
                else
                {
                    if (!SharedConfig.IsFortressMode)
                    {
                        CreateQuickTaskInstances();
                    }
                    else
                    {
                        DiskEraseTask.Create();
                    }
                }
            }
            catch (Exception ex) 
            {
                Internals.Log?.Error("Failed to create task instances", ex);
            }
            finally
            {
                CreatingInstances = false;
            }

            // Set default reports folder if not yet initialized
            if (SharedConfig.UserSettings.ReportsFolder == String.Empty &&
                !SharedConfig.IsFortressMode)
            {
                SharedConfig.UserSettings.ReportsFolder = SharedConfig.DefaultReportFolderPath;
                if (!CheckFolder(SharedConfig.UserSettings.ReportsFolder))
                {
                    // This code runs on a worker thread, so the dialog is queued on the UI thread.
                    base.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                    {
                        ErrorForm wnd = new ErrorForm(Strings.Error_CouldNotCreateReportFolder);
                        wnd.Show();
                    }));
                }

            }

            // Sign timestamps left pending by an earlier run, in the background.
            // Skipped for the context-menu start and the kiosk modes.
            if (!SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon && !IsContextMenuStart)
            {
                // The folder is read here, before the task starts, so later changes to the setting
                // do not affect this stamping run.
                string reportsFolder = SharedConfig.UserSettings.ReportsFolder;
                Task.Run(() => ServiceInterface.StampPendingErasureRecords());
            }

            // Start initialization in different ways depending on execution environment
            if (IsContextMenuStart)
            {
                Internals.Log?.Info("start from the context menu: " + _contextMenuFunction.ToString());

                // Just wait until ChkTasks are finished and then start the queued actions
                base.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                {
                    QuickWnd?.OnServicesReady();
                }));
            }
            else
            {
                // Start all checks (SERVICE, TOOLS .....)
                if (CommandLineArgs.StartInSilentMode)
                {
                    // The value is passed on to the main window in StartProgram.
                    _closeMeWhenFinishClicked = true;

                    Internals.Log?.Info("start in SilentMode");
                    ProgramInitAndShutdown.InitActionsFromCommandLine(
                        CommandLineArgs.RecyclerWiping,
                        CommandLineArgs.StartedFromFileShredder);
                }

                // Queued on the UI thread. In silent mode the command-line actions have already
                // been initialized by the time it runs.
                base.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(StartProgram));

                // Check windows or internet tasks have been started if user specified them
                if (!CommandLineArgs.StartInSilentMode)
                {
                    // The returned task is not awaited, so its failures do not stop the start.
                    TaskInstances.EnsureWindowsAndInternetTasksAsync();
                    // Register the provisioned context-menu shell entries.
                    // Skipped in the recovery environment.
                    if (!SharedConfig.IsRecoveryEnvironment)
                        Task.Run(ShellIntegration.RegisterProvisionedContextMenu);
                }
            }
        }
        
        /// <summary>
        /// Only the first error shows a dialog, but shutdown follows in every case.
        /// </summary>
        private void ShowAgentConnectionErrorAndExit(AgentVersionInfo? incompatibleVersion)
        {
            StartHintWindow.Close();

            if (!_unhandledErrorShown)
            {
                _unhandledErrorShown = true;

                if (incompatibleVersion != null)
                {
                    ShowAgentVersionMismatch(incompatibleVersion);
                }
                else
                {
                    string msg = string.Format(
                        Strings.AgentError, SharedGlobals.ApplicationName, Strings.AgentError_ServiceNotAvailable);
                    string title = string.Format(Strings.AgentErrorTitle, SharedGlobals.ApplicationName);
                    MessageBoxEx.Show(msg, title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            Application.Current.Shutdown();
        }

        private static void CreateQuickTaskInstances()
        {
            DeleteFilesFoldersTask.Create();
            DeleteReportsTask.Create();
            DiskEraseTask.Create();
            FreeSpaceWipingTask.Create();
            SecureMoveTask.Create();
        }

        /// <summary>
        /// Instantiates the single task that <see cref="_contextMenuFunction"/>
        /// will run. Used by the context-menu start path; anything other than
        /// the recycle bin falls through to DeleteFilesFoldersTask.
        /// </summary>
        private void CreateContextMenuTaskInstance()
        {
            switch (_contextMenuFunction)
            {
                case ContextMenuFunction.RecycleBin:
                    // Touch the static Instance to trigger construction
                    _ = DeleteRecyclerTask.Instance;
                    break;
                default:
                    DeleteFilesFoldersTask.Create();
                    break;
            }
        }

        private void ExceptionHandler(NativeTypes.InvalidParameterHandlerData args)
        {
            // Run the engine dialog synchronously inside Dispatcher.Invoke so the background worker
            // blocks until the user dismisses it.
            base.Dispatcher.Invoke(() =>
            {
                var message = $"Engine Error:  {args.dwLine} {args.szExpression} {args.szFile} {args.szFunction}";
                Internals.Log?.Error(message);

                // Swallowing a dialog failure makes sure Shutdown still runs.
                try
                {
                    ErrorForm wnd = new ErrorForm(Strings.EngineErrorOccured + " " + message);
                    wnd.ShowDialog();

                } catch {}
                
                Application.Current.Shutdown();
            });

            // Need to wait until user dismisses dialog before returning
            // As this is the engine callback, some exceptions will require the engine to terminate
            // Since we are in an unknown state, it is better to close before more damage can happen
        }

        private int InterfaceCallback(ServiceInterface.ServiceAction currentaction, int progress, string data)
        {
            // Only CannotAccessEngine is acted on, and every action returns 0.
            if (currentaction == ServiceInterface.ServiceAction.CannotAccessEngine)
            {
                if (!_unhandledErrorShown)
                {
                    _unhandledErrorShown = true;

                    // Has to run on the UI thread: this callback arrives on a
                    // worker thread. BeginInvoke rather than Invoke, so the
                    // return value below stays immediate.
                    base.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                    {
                        string message = string.Format(Strings.AgentError, SharedGlobals.ApplicationName, data);
                        string title = string.Format(Strings.AgentErrorTitle, SharedGlobals.ApplicationName);

                        // Without a main window the box has no owner and no title.
                        if (Application.Current.MainWindow == null)
                            System.Windows.MessageBox.Show(message);
                        else
                            System.Windows.MessageBox.Show(Application.Current.MainWindow, message, title);

                        Application.Current.Shutdown();
                    }));
                }
            }

            return 0;
        }

        private void StartProgram()
        {
            try
            {
                Internals.Log?.Info("Starte MainWindow");

                MainWnd = new MainWindow();

                // Make the MainWindow the active Application window,
                // without this the InitActionsFromCommandLine dialogs re-parent to the
                // QuickWnd from the context-menu path.
                Application.Current.MainWindow = MainWnd;

                MainWnd.CloseMeWhenFinishClicked = _closeMeWhenFinishClicked;
                ((App)Application.Current).ShutdownMode = ShutdownMode.OnMainWindowClose;

                var success = MainWnd.Start();
                ((App)Application.Current).CloseSplashScreen();
                if (!success)
                    return;

                Internals.Log?.Info("Hole MainWindow in Vordergrund");
                BringToFront(MainWnd);
            }
            catch (Exception ex)
            {
                ((App)Application.Current).CloseSplashScreen();
                // This also covers a MainWindow constructor that throws.
                ShowErrorFormAndExit(ex);
            }
        }

        private bool IsContextMenuStart => _contextMenuFunction != ContextMenuFunction.None;

        private void ShowQuickEraseWindow()
        {
            Internals.Log?.Info("Starte Fenster für das Kontextmenü");

            // The raw command line, with the executable path first, is what ContextMenuStart and
            // ConfirmedErase parse.
            var rawCmdLine = Environment.GetCommandLineArgs();
            QuickWnd = new QuickEraseWindow(
                _contextMenuFunction,
                ContextMenuStart.FilePaths(rawCmdLine),
                AcceptConfirmedErase(rawCmdLine));

            // "Further options…" hands the erase over to the full window.
            QuickWnd.MoreOptionsRequested += (_, _) => SwitchToMainWindow();

            // ShutdownMode is still OnExplicitShutdown at this point, so closing the quick window
            // does not end the program by itself.
            Application.Current.MainWindow = QuickWnd;

            // The start hint closes once the window has drawn its first frame.
            QuickWnd.ContentRendered += (_, _) =>
            {
                // Closing the hint here rather than after Show keeps it up until the quick window
                // is actually on screen.
                StartHintWindow.Close();
                Internals.Log?.Info("Fenster für das Kontextmenü ist sichtbar");
            };

            QuickWnd.Show();
            BringToFront(QuickWnd);
        }

        /// <summary>
        /// A confirmed erase is accepted only on the elevated relaunch of this
        /// program. Anywhere else it is ignored.
        /// </summary>
        private static ConfirmedErase? AcceptConfirmedErase(IReadOnlyList<string> commandLineArgs)
        {
            // Accepted only when both LaunchOrigin.StartedByThisProgram and administrator rights
            // hold; otherwise the result is null.
            var accepted = ConfirmedErase.Accept(
                commandLineArgs,
                LaunchOrigin.StartedByThisProgram,
                CommonUtilities.UserIsAdministrator);

            if (accepted is not null)
                Internals.Log?.Info($"Restarted as administrator with a confirmed erase: {accepted}");
            else if (ConfirmedErase.FromArguments(commandLineArgs) is not null)
                Internals.Log?.Warning("Confirmed erase on the command line ignored: not a restart of this program as administrator");

            return accepted;
        }

        /// <summary>
        /// Shows the start hint for a context-menu start.
        /// </summary>
        private void ShowStartHint()
        {
            try
            {
                StartHintWindow.Show(
                    string.Format(Strings.Quick_StartHint, SharedGlobals.ApplicationName),
                    StartHintWindow.ThemeFor(
                        BasicUserSettings.AppViewMode,
                        SystemParameters.HighContrast,
                        ResDictSwitch.IsDarkModeOnSystemEnabled));
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Start hint could not be shown", ex);
            }
        }

        private void SwitchToMainWindow()
        {
            Internals.Log?.Info("Kontextmenü: weiter im Hauptfenster");

            // The full window needs the task instances exactly like a normal
            // start would have had by now.
            CreateQuickTaskInstances();

            // Cleared before StartProgram reads it, so the main window does not close on Finish.
            _closeMeWhenFinishClicked = false;

            StartProgram();

            TaskInstances.EnsureWindowsAndInternetTasksAsync();
        }

        private static void BringToFront(Window window)
        {
            // Handle is IntPtr.Zero until the window has been shown, so this may only be called
            // after Show.
            var hwnd = new WindowInteropHelper(window).Handle;

            if (NativeMethods.IsIconic(hwnd))
                NativeMethods.ShowWindowAsync(hwnd, NativeMethods.ShowWindowCommands.Restore);

            window.Activate();
            NativeMethods.SetForegroundWindow(hwnd);
        }

        public static void ShowErrorFormAndExit(Exception ex)
        {
            App app = (App)(Application.Current);
            // If a dialog has already been shown, this returns without calling Shutdown.
            if (app._unhandledErrorShown == true)
                return;

            // Log exception
            CommonUtilities.LogException(ex);
            
            ErrorForm wnd = new ErrorForm(ex.Message);
            try
            {
                // Set before ShowDialog, so an exception raised while the dialog is open does not
                // open a second one.
                app._unhandledErrorShown = true;
                wnd.ShowDialog();
            }
            catch { }
            Internals.Log?.Info("Application.Exit()");
            Application.Current.Shutdown();
        }

        private static void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            // During a requested reboot or shutdown, exceptions get no dialog at all.
            if (_PendingPowerAction != null)
                return;

            try {
                // A missing agent gets the agent error instead of the exception text. If this
                // check itself throws, the outer catch falls through to the generic error form.
                if (!AgentStatusService.Instance.IsAgentAvailable)
                {
                    // agent not available -> show agent error
                    App app = (App)(Application.Current);
                    if (app._unhandledErrorShown == true)
                        return;
                    
                    app._unhandledErrorShown = true;
                    
                    try
                    {
                        string msg = string.Format(Strings.AgentError, SharedGlobals.ApplicationName, Strings.AgentError_ServiceNotAvailable);
                        string title = string.Format(Strings.AgentErrorTitle, SharedGlobals.ApplicationName);
                        System.Windows.MessageBox.Show(Application.Current.MainWindow, msg, title);
                    }
                    catch
                    {
                        // Fallback if dialog creation fails
                        System.Windows.MessageBox.Show(string.Format(Strings.AgentError, SharedGlobals.ApplicationName, Strings.AgentError_ServiceNotAvailable));
                    }
                    
                    Application.Current.Shutdown();
                    return;
                }
            }
            catch {}

            ShowErrorFormAndExit(e.Exception);
        }

        /// <summary>
        /// Installer-only maintenance call (/prepareuninstall): removes the
        /// Fortress Mode license before the program files are deleted. Runs
        /// without UI and silently aborts if the call is not genuinely started
        /// by the installer.
        /// </summary>
        private static void HandlePrepareUninstall()
        {
            try
            {
                Internals.Log?.Info("Prepare uninstall");

                // Unless the command-line token passes this check, nothing is removed.
                if (!InstallerLaunch.IsAuthorizedMaintenanceCall(
                        CommandLineArgs.MaintenanceToken,
                        "0ADF1FFC-E8EE-456D-B5F9-B024E65040C5"))
                    return;

                // Removal needs administrator rights; without them it is skipped with a warning.
                if (!CommonUtilities.UserIsAdministrator)
                {
                    Internals.Log?.Warning("Prepare uninstall: no administrator rights, Fortress Mode is not removed.");
                    return;
                }

                FortressModeRemoval.RemoveForUninstall();
            }
            catch (Exception ex)
            {
                // Must never block the uninstall.
                Internals.Log?.Error("Prepare uninstall failed: " + ex.Message);
            }
        }

        /// <returns>False when the blocking dialog was shown.</returns>
        private static bool IsBlueConEditionAllowedHere()
        {
            // Allowed when this is not a BlueCon edition binary, or when the configuration is
            // BlueCon.
            if (!Edition.IsBlueCon || SharedConfig.IsBlueCon)
                return true;

            MessageBoxEx.Show(
                string.Format(CultureInfo.CurrentCulture, Strings.BlueConOnly_Message,
                              SharedGlobals.ApplicationName, SharedGlobals.BlueConName),
                SharedGlobals.ApplicationName,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Last-chance sweep: make sure the start hint does not stay up.
            StartHintWindow.Close();

            base.OnExit(e);
        }

        /// <summary>
        /// Shuts the engine connection down and then the application.
        /// </summary>
        public void SafeShutdown()
        {
            try
            {
                try
                {
                    // A failure here is logged and does not stop the application shutdown below.
                    ServiceInterface.Shutdown();
                }
                catch (Exception ex)
                {
                    Internals.Log?.Error("Failed to shutdown ServiceInterface", ex);
                }

                Internals.Log?.Info("Initiating safe app shutdown");
                Shutdown();

            }
            catch {}
        }
    }
    #endregion
}
