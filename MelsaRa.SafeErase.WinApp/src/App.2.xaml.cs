using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using MelsaRa.License.ClientLib.Crypto;
using MelsaRa.SafeErase.Function.Agent;
using MelsaRa.SafeErase.Function.Agent.Models;
using MelsaRa.SafeErase.Function.Browser.Configuration;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.WinApp.Licensing;
using MelsaRa.SafeErase.WinApp.Services;
using MelsaRa.SafeErase.WinApp.UI;
using MelsaRa.SafeErase.WinApp.UI.Fortress;
using MelsaRa.SafeErase.WinApp.UI.QuickErase;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Windows;
using ServiceInterface = MelsaRa.SafeErase.Function.ServiceInterface;
using Strings = MelsaRa.SafeErase.Resources.Properties.Strings;

namespace MelsaRa.SafeErase.WinApp;

/// <summary>
/// Interaktionslogik für "App.xaml"
/// </summary>
public partial class App : Application
{
  private BasicUserSettings BasicUserSettings = new BasicUserSettings();
  private AppResourceManager AppResourceManager = new AppResourceManager();
  public static SplashWindow StaticSplash = null;
  private bool _unhandledErrorShown = false;
  private bool _closeMeWhenFinishClicked;
  private static Application app;
  private static readonly bool AppLogEnabled = true;
  private static readonly int AppLogLevel = 20;

  private void ShowSplashScreen()
  {
    // The saved window position is available here because InitLanguage has already loaded the user
    // settings.
    StaticSplash = new SplashWindow(SharedGlobals.SplashWindowSettings, BasicUserSettings.WindowPosition);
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

  public App()
  {
    // Both handlers get the same dispatcher exception; _unhandledErrorShown keeps the user from
    // seeing more than one dialog.
    Current.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
    this.Dispatcher.UnhandledException += OnDispatcherUnhandledException;
    BrowserTexts.BrowserNameVersionTemplate = Strings.BrowserNameVersion_Template;
    BrowserTexts.BrowserNameVersionAddTemplate = Strings.BrowserNameVersionAdd_Template;
    BrowserTexts.BrowserChromeBetaName = Strings.BrowserChromeBeta;
    BrowserTexts.BrowserEdgeName = Strings.BrowserEdge;
    BrowserTexts.BrowserEdgeBetaName = Strings.BrowserEdgeBeta;
    BrowserTexts.BrowserInternetExplorerName = Strings.BrowserInternetExplorer;
    app = this;
  }

  static App()
  {
    //Tooltips auch bei deaktivierten Elementen anzeigen
    ToolTipService.ShowOnDisabledProperty.OverrideMetadata(typeof(UIElement), new FrameworkPropertyMetadata(true));
  }

  /// <summary>
  /// Starts an external program.
  /// </summary>
  public static bool StartProcess(string fileName, string workingDirectory, bool restartService, bool useCompatMode, string[] arguments)
  {
    try
    {
      if (fileName == null)
        return false;

      Process process = new()
      {
        StartInfo =
        {
          FileName = fileName,
          WorkingDirectory = workingDirectory,
          Arguments = CommandLineArgs.BuildRestartArguments(
            LaunchOrigin.ForRestart(arguments),
            restartService,
            useCompatMode),
          UseShellExecute = true
        }
      };
      // With UseShellExecute, the runas verb asks for elevation. A declined prompt throws, and the
      // catch below returns false.
      if (restartService)
        process.StartInfo.Verb = "runas";
      process.Start();
      // only when the new process is actually running do we keep the
      // context menu file list, so a failed restart does not leave it behind
      ContextMenuFileList.KeepOnExit = true;
      return true;
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  /// Restarts this application (typically after enabling compatible mode).
  /// </summary>
  public void RestartApp(bool restartAsAdmin)
  {
    if (Product.ExecutablePath == null)
      return;

    Internals.Log?.Info("Restarting app");
    string exe = Product.ExecutablePath;

    ProcessManager.Parameters startOptions = new()
    {
      RunAsAdmin = restartAsAdmin,
      Args = Args is { Length: > 0 }
          ? [CommandLineArgs.BuildCommandLine(LaunchOrigin.ForRestart(Args))]
          : null
    };

    ProcessManager.StartProcess(exe, startOptions);

    ContextMenuFileList.KeepOnExit = true;
    SafeShutdown();
  }

  /// <summary>
  /// Starts the agent with administrator rights and the restart command line argument
  /// followed by the application name, then waits for it to exit.
  /// Returns true when the agent process could be started.
  /// </summary>
  public static bool RestartService()
  {
    try
    {
      // AppContext.BaseDirectory ends with a separator, so GetDirectoryName only strips it and
      // returns the program folder itself, for example "C:\App\" becomes "C:\App".
      string? directory = Path.GetDirectoryName(AppContext.BaseDirectory);
      if (directory == null)
        return false;

      string agentPath = Path.Combine(directory, SharedGlobals.DALRIVIKExecutableName);

      ProcessManager.Parameters agentStartOptions = new()
      {
        RunAsAdmin = true,
        Args = [
          CommandLineArgs.RestartCommandLineArgument,
          SharedGlobals.ApplicationName
        ]
      };

      Process? process = ProcessManager.StartProcess(agentPath, agentStartOptions);
      // WaitForExit blocks the calling thread until the agent process ends.
      process?.WaitForExit();
      return process != null;
    }
    catch
    {
      return false;
    }
  }

  private void InitLanguage()
  {
    BasicUserSettings.Init(SharedConfig.UserSettings.GetConfigFilename());

    // The install language is used only while the user has never chosen one. Precedence at the
    // next line is user setting, then medium language, then install language.
    string? installLanguage = ((BasicUserSettings.IsLanguageNotSet) && (SharedConfig.InstallLanguage != null))
    ? SettingsBase.ConvertLangCodeToCulture(SharedConfig.InstallLanguage)
    : null;

    UICulture.SetCurrentCulture(BasicUserSettings.LanguageCulture ?? SharedConfig.MediumLanguage ?? installLanguage);

    FortressModeLanguage.Apply();


    AppResourceManager.ReplacementTexts replacements = new();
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

  private async void Application_Startup(object sender, StartupEventArgs e)
  {
    // initialize used variables and environment
    MelsaRa.SafeErase.Function.Configuration.SharedGlobals.Init();
    // the BlueCon edition must only run within BlueCon
    if (!IsBlueConEditionAllowedHere())
    {
      // report a launch error to the launching program
      Environment.ExitCode = 1;
      // Logging is not initialized yet, so this exit leaves no log entry.
      Shutdown(1);
      return;
    }
    CryptoClient.PK = MelsaRa.SafeErase.Function.Configuration.SharedGlobals.PK;
    if (AppLogEnabled)
    {
      Internals.Log = new Log();
      Internals.Log?.Initialize(SharedConfig.LoggingFilenamePath,
          SharedGlobals.ProductShort, AppLogLevel, false, false, true);
    }

    Internals.Log?.Info("#################################### Start Log ############################################");

    Internals.Log?.Info("Init or Deinit Logging");
    // The result is discarded; the call only warms up the value early, and any exception it throws
    // stays unobserved.
    if (!Edition.IsBlueCon) _ = Task.Run(() => MelsaRa.License.ClientLib.FingerPrint.MachineID); // prewarm off UI thread

    // we stay alive while an early window (start hint, quick screen) is showing
    ShutdownMode = ShutdownMode.OnExplicitShutdown;

    // initialize limits and security
    Args = e.Args;
    // Environment.GetCommandLineArgs includes the executable path as its first element, while
    // e.Args does not. Args keeps e.Args for restarts, and the full array is what the parsers
    // below receive.
    string[] sa = Environment.GetCommandLineArgs();
    CommandLineArgs.SetArgs(sa);

    // An uninstall preparation exits before language setup, splash or start hint, so it shows no
    // UI and ends with exit code 0.
    if (CommandLineArgs.PrepareUninstall)
    {
      HandlePrepareUninstall();
      Shutdown();
      return;
    }

    InitLanguage();

    if (SharedConfig.IsFortressMode == false && SharedConfig.IsBlueCon == false)
      SystemFrame.Enable();

    _contextMenuFunction = ContextMenuStart.Determine(sa, SharedConfig.IsFortressMode || SharedConfig.IsBlueCon);
    if (IsContextMenuStart)
      ShowStartHint();

    // acquire origin information
    if (IsContextMenuStart)
      LaunchOrigin.Determine(sa);
    
    // Normal starts show the splash; context menu starts show the start hint instead.
    if (!IsContextMenuStart)
      // show splash screen
      ShowSplashScreen();

    // this edition must not run on Windows Server
    if (SystemInfo.IsWindowsServer) {
      Internals.Log?.Error("Wrong edition on Windows Server: application will be shut down");
      StartHintWindow.Close();
      MessageBoxEx.Show(Strings.Error_WrongEdition, Strings.ApplicationName,
          MessageBoxButton.OK, MessageBoxImage.Error);
      // SafeShutdown also runs when ServiceInterface was never initialized; a failure there is
      // caught and logged.
      SafeShutdown();
      return;
    }

    // read configuration
    if (SharedConfig.Load(false) == false)
    {
      Internals.Log?.Error("Application configuration failed to initialize: application will be shut down");
      StartHintWindow.Close();
      MessageBoxEx.Show(Strings.Error_ConfigurationCouldNotBeLoaded_Msg,
          Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
      SafeShutdown();
      return;
    }

    // synchronize paths to native code
    SharedConfig.UpdatePaths();

    // one Fortress login, reused for every restart in the session
    AppClientLicense.UseRememberedUserIDInFortressMode();

    // with a context menu start one gets the quick screen first
    if (IsContextMenuStart)
    {
      ShowQuickEraseWindow();
      // Yielding at ContextIdle lets the dispatcher lay out and render the quick window before the
      // agent checks below run. Without it the window would stay blank until those checks finish.
      await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    // evaluate the services we depend on
    bool serviceStartDisabled = AgentStatusService.IsServiceStartDisabled;

    // start regular services if needed ...
    if ((CommonUtilities.IsStartedAsAdministrator || CommandLineArgs.StartService
      || AgentStatusService.Instance.IsAgentAvailable) && !serviceStartDisabled)
    {
      // try to start agent service if not already running
      bool agentStarted = await EnsureAgentRunningAsync(CommonUtilities.IsStartedAsAdministrator);
      // Refreshing here makes the later IsAgentAvailable checks reflect the start attempt.
      AgentStatusService.Instance.RefreshStatus();

      // exit if the service is still not running
      if (!agentStarted && !CommandLineArgs.CompatMode)
      {
        Internals.Log?.Error("Agent service is not running after the start attempt: application will be shut down");
        MessageBoxEx.Show(
            string.Format(Strings.AgentError, SharedGlobals.ApplicationName, Strings.AgentError_ServiceNotAvailable),
            string.Format(Strings.AgentErrorTitle, SharedGlobals.ApplicationName),
            MessageBoxButton.OK,
            MessageBoxImage.Error
        );
        Current.Shutdown();
        return;
      }

      LogCommandLine();
    }

    // as administrator in compatible mode or when the service must not be started:
    // we do not need the agent and can start as a process
    else if (CommonUtilities.IsStartedAsAdministrator && (CommandLineArgs.CompatMode || serviceStartDisabled))
    {
      // In this branch no agent start is tried; the status is only refreshed.
      AgentStatusService.Instance.RefreshStatus();
      LogCommandLine();
    }
    // otherwise try to start the agent, or offer a restart
    else
    {
      // try to start agent service if not already running
      bool agentStarted = false;
      if (!serviceStartDisabled)
      {
        agentStarted = await EnsureAgentRunningAsync(false);
        AgentStatusService.Instance.RefreshStatus();
      }

      if (agentStarted)
        LogCommandLine();
      else
      {
        // restart with administrator rights at the user's request
        if (MessageBoxEx.Show(Strings.ServiceNotStarted_AskToRestart_Msg,
            Strings.ServiceNotStarted_AskToRestart_Title,
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
          // e.Args is passed on so the elevated instance gets the same arguments. The result is
          // ignored because this process shuts down either way.
          StartProcess(CommandLineArgs.StartCmdLine, CommandLineArgs.WorkingDirectory, true, false, e.Args);
        }
        Current.Shutdown();
        return;
      }
    }

    // stop if the agent's version does not match this program
    if (AgentStatusService.Instance.IsAgentAvailable &&
        !await CheckAgentVersionAsync())
    {
      Current.Shutdown();
      return;
    }

    // if there's already another instance running just leave
    _unhandledErrorShown = false;
    // Only processes with the same process name count. This check runs after the agent handling
    // above, so an agent start can happen before a second instance exits.
    if (!CheckForPreviousInstance(() => new ErrorForm(string.Format
    (Strings.OtherInstanceOpen, SharedGlobals.ApplicationName)).ShowDialog()))
    {
      Current.Shutdown();
      return;
    }

    Internals.Log?.Info($"AgentStatusService initialized - Agent available: {AgentStatusService.Instance.IsAgentAvailable}");

    // without the agent, free space leftovers are removed directly
    if (!AgentStatusService.Instance.IsAgentAvailable)
      MelsaRa.SafeErase.Function.Core.FreeSpaceLeftovers.RemoveFromLocalVolumes();

    StartAppWorker();
  }

  private static async Task<bool> EnsureAgentRunningAsync(bool tryStart) {
    // When the agent already runs, this returns at once without a thread-pool hop. Otherwise the
    // start and wait run off the UI thread, so the quick window stays responsive.
    if (AgentStatusChecker.IsAgentRunning()) return true;
    return await Task.Run(() =>
        AgentStatusChecker.EnsureAgentRunning(tryStart, AgentStatusChecker.DefaultStartTimeout));
  }

  /// <summary>
  /// Asks the agent for its version information and stops the start when the
  /// agent's protocol version does not match this program's.
  /// Without an answer from the agent the start goes on.
  /// </summary>
  private static async Task<bool> CheckAgentVersionAsync() {
    // A null answer means the agent did not reply, and the start goes on.
    AgentVersionInfo? panel = await Task.Run(AgentStatusService.CheckAgentVersion);
    if (panel == null || panel.IsCompatible) return true;

    Internals.Log?.Error($"Agent protocol version mismatch: agent {panel.AgentVersion ?? "unknown"} uses " +
        $"protocol version {panel.ProtocolVersion}, program {Constants.AssemblyFileVersion} uses protocol " +
        $"version {20}");
    string unknownInfo = Strings.AgentError_VersionUnknown;
    MessageBoxEx.Show(
        string.Format(Strings.AgentError_VersionMismatch, SharedGlobals.ApplicationName,
            panel.AgentVersion ?? unknownInfo,
            panel.ProtocolVersion == 0 ? unknownInfo : panel.ProtocolVersion.ToString(),
            Constants.AssemblyFileVersion, 20),
        string.Format(Strings.AgentErrorTitle, SharedGlobals.ApplicationName),
        MessageBoxButton.OK, MessageBoxImage.Error);
    return false;
  }

  private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
  {
    StartHintWindow.Close();
    string msg = string.Format(Strings.Main_UnhandledException, e.Exception.Message, e.Exception.HResult);
    Internals.Log?.Error(msg, e.Exception);
    // Every exception is logged, but the dialog appears only once.
    if (_unhandledErrorShown) return;

    _unhandledErrorShown = true;

    // while a restart or shutdown is pending the error is only logged
    if (_PendingPowerAction == null)
    {
      string title = SharedGlobals.ApplicationName + " " + Product.VersionStringComplete;
      System.Windows.MessageBox.Show(msg, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }
  }  

  /// <summary>
  /// Starts a restart or shutdown of the computer and closes the application.
  /// </summary>
  public static void RequestPowerAction(bool restart, bool force = false)
  {
    _PendingPowerAction = () =>
    {
      if (restart) ProcessManager.Restart(force);
      else ProcessManager.Shutdown(force);
    };
    // The action runs right away; the field is kept only so the exception handlers can see that a
    // restart or shutdown is pending.
    _PendingPowerAction();

    // Dispatcher.Invoke lets this method be called from a worker thread; the shutdown itself runs
    // on the UI thread.
    Application.Current.Dispatcher.Invoke(Application.Current.Shutdown);
  }

  public static bool RunInBackground => CommandLineArgs.StartInSilentMode;



  private static Action? _PendingPowerAction;

  private MainWindow? MainWnd;
  private ContextMenuFunction _contextMenuFunction = ContextMenuFunction.None;
  private QuickEraseWindow? QuickWnd;

  private string[]? Args;

  // creates all the function/agent objects a context menu start needs
  private void CreateContextMenuTaskInstance()
  {
    // The recycler function needs only its own task; every other context menu function uses the
    // file and folder task.
    if (_contextMenuFunction == ContextMenuFunction.Recycler)
      _ = DeleteRecyclerTask.Instance;
    else
      DeleteFilesFoldersTask.Create();
  }

  private static void LogCommandLine()
  {
    Internals.Log?.Info("init command line args");
    string[] args = Environment.GetCommandLineArgs();
    if (args.Length != 0)
    {
      Internals.Log?.Info("StartParameter start");
      foreach (string curArg in args)
      {
        Internals.Log?.Info(curArg);
      }
      Internals.Log?.Info("StartParameter end");
    }
  }

  private static bool CheckForPreviousInstance(Action? errorCallback)
  {
    using Process current = Process.GetCurrentProcess();
    foreach (Process process in Process.GetProcessesByName(current.ProcessName))
    {
      // The list includes this process itself, so it is skipped by Id.
      if (current.Id != process.Id)
      {
        errorCallback?.Invoke();
        if (NativeMethods.IsIconic(process.MainWindowHandle))
          NativeMethods.ShowWindowAsync(process.MainWindowHandle, NativeMethods.SW_RESTORE);

        NativeMethods.SetForegroundWindow(process.MainWindowHandle);
        return false;
      }
    }
    return true;
  }

  /// <summary>
  /// Fortress Mode reports success without creating the folder. If creation fails, the default
  /// report folder is tried instead, and success there returns true even though the setting still
  /// names the first path. When the failing path already is the default, false is returned
  /// directly.
  /// </summary>
  private static bool CheckFolder(string path)
  {
    if (Directory.Exists(path)) return true;
    if (SharedConfig.IsFortressMode) return true;
    try
    {
      Directory.CreateDirectory(path);
      return true;
    }
    catch (Exception ex)
    {
      Internals.Log?.Error("Failed to create folder: " + path, ex);

      if (path == SharedConfig.DefaultReportFolderPath)
        return false;

      path = SharedConfig.DefaultReportFolderPath;
      try
      {
        Directory.CreateDirectory(path);
        return true;
      }
      catch (Exception ex2)
      {
        Internals.Log?.Error("Failed to create default report folder: " + path, ex2);
        return false;
      }
    }
  }

  private void StartAppWorker()
  {
    Internals.Log?.Info("Starte Backgroundworker");
    // Exceptions are logged here because nothing awaits this task. UI work from the background
    // initialization goes through Dispatcher.BeginInvoke.
    _ = Task.Run(() =>
    {
      try { BackgroundInitialization(); }
      catch (Exception ex) { Internals.Log?.Error("Background initialization failed", ex); }
    });
  }

  private void BackgroundInitialization()
  {
    Internals.Log?.Info("Instanzen der Tasks anlegen");

    try
    {
      if (IsContextMenuStart)
        CreateContextMenuTaskInstance();
      else if (!SharedConfig.IsFortressMode)
        CreateQuickTaskInstances();
      else
        // Fortress Mode: only the disk erase task
        DiskEraseTask.Create();
    }
    catch (Exception ex)
    {
      Internals.Log?.Error("Failed to create task instances", ex);
    }

    // BEGIN Interface/Engine initialization
    ServiceInterface._interfaceCallback = InterfaceCallback;
    ServiceInterface._exceptionCallback = ExceptionHandler;

    // Executor-ProxyObject initialisieren
    try
    {
      // The two callbacks are assigned above before this call, so engine errors raised during
      // initialization already reach them.
      ServiceInterface.InitializeDefault(OperationMode.Medium);
      Internals.Log?.Info("ServiceInterface initialized with executor");
    }
    catch (Exception ex)
    {
      Internals.Log?.Error("Failed to initialize ServiceInterface executor", ex);
    }

    // Set default required folders if not initialized
    if ((SharedConfig.UserSettings.ReportsFolder == string.Empty) && !SharedConfig.IsFortressMode)
    {
      // Only an empty string counts as "not set"; a null value is left as it is.
      SharedConfig.UserSettings.ReportsFolder = SharedConfig.DefaultReportFolderPath;
      if (!CheckFolder(SharedConfig.UserSettings.ReportsFolder))
        Dispatcher.BeginInvoke(DispatcherPriority.Render,
            new Action(() => (new ErrorForm(Strings.Error_CouldNotCreateReportFolder)).Show()));
    }

    if (!SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon && !IsContextMenuStart)
    {
      // Normal start: timestamp the reports that are still missing one.
      // Fortress Mode and BlueCon write no reports.
      string reportsFolder = SharedConfig.UserSettings.ReportsFolder;
      // The folder is read into a local before Task.Run, so later changes to the setting do not
      // affect this run.
      _ = Task.Run(() => MelsaRa.SafeErase.Function.Reporting.Records.Signing.PendingTimestamps
          .StampOnProgramStart(reportsFolder));
    }

    if (IsContextMenuStart)
    {
      Internals.Log?.Info("start from the context menu: " + _contextMenuFunction.ToString());
      // The quick window is told on the UI thread once its task objects exist. The return skips
      // StartProgram, so no main window is created.
      Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => QuickWnd?.OnServicesReady()));
      return;
    }

    if (CommandLineArgs.StartInSilentMode)
    {
      // Start in silent mode
      _closeMeWhenFinishClicked = true;
      Internals.Log?.Info("start in SilentMode");
      // After the silent-mode actions, StartProgram below is still queued.
      ProgramInitAndShutdown.InitActionsFromCommandLine
          (CommandLineArgs.RecyclerWiping, CommandLineArgs.StartedFromFileShredder);
    }

    // END Interface/Engine initialization

    Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(StartProgram));

    // Windows and internet tasks are not set up in silent mode.
    if (!CommandLineArgs.StartInSilentMode)
      TaskInstances.EnsureWindowsAndInternetTasksAsync();
  }

  // creates the task objects the main window works with
  private static void CreateQuickTaskInstances()
  {
    DeleteFilesFoldersTask.Create();
    DeleteReportsTask.Create();
    DiskEraseTask.Create();
    FreeSpaceWipingTask.Create();
    SecureMoveTask.Create();
  }

  #region ServiceInterface

  private void ExceptionHandler(NativeTypes.InvalidParameterHandlerData args)
  {
    // Invoke blocks the engine's calling thread until the dialog is closed and shutdown has been
    // requested.
    Dispatcher.Invoke(() =>
    {
      string message = $"Engine Error:  {args.dwLine} {args.szExpression} {args.szFile} {args.szFunction}";
      Internals.Log?.Error(message);
      try
      {
        ErrorForm errorBox = new ErrorForm(Strings.EngineErrorOccured + " " + message);
        errorBox.ShowDialog();
      }
      catch { }
      Current.Shutdown();
    });
  }

  private int InterfaceCallback(ServiceInterface.ServiceAction currentaction, int progress, string data)
  {
    // The flag is set on the calling thread before the dialog is queued, so a second Error
    // arriving in the meantime is ignored. Every action, including Error, returns 0.
    if (currentaction == ServiceInterface.ServiceAction.Error && !_unhandledErrorShown)
    {
      // fatal interface error: show the message on the UI thread and shut down
      _unhandledErrorShown = true;

      Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
      {
        if (Current.MainWindow == null) 
        {
          System.Windows.MessageBox.Show(string.Format(Strings.AgentError, SharedGlobals.ApplicationName, data));
        } 
        else 
        {
          string msg = string.Format(Strings.AgentError, SharedGlobals.ApplicationName, data);
          string title = string.Format(Strings.AgentErrorTitle, SharedGlobals.ApplicationName);
          System.Windows.MessageBox.Show(Current.MainWindow, msg, title);
        }
        Current.Shutdown();
      }));
    }

    return 0;
  }

  #endregion

  #region Startable window

  private void StartProgram()
  {
    try
    {
      Internals.Log?.Info("Starte MainWindow");
      // ShutdownMode changes to OnMainWindowClose only after MainWindow points at the new window.
      // Until then the explicit mode set during startup keeps the process alive.
      MainWnd = new();

      Current.MainWindow = MainWnd;
      MainWnd.CloseMeWhenFinishClicked = _closeMeWhenFinishClicked;

      ((App) Current).ShutdownMode = ShutdownMode.OnMainWindowClose;

      // When Start returns false the splash is still closed, but the window is not brought to the
      // front.
      bool started = MainWnd.Start();

      // Close splash after start screen is completed
      ((App) Current).CloseSplashScreen();

      // Check if we're supposed to start
      if (!started)
        return;

      // Show main windows
      Internals.Log?.Info("Hole MainWindow in Vordergrund");
      BringToFront(MainWnd);
    }
    catch (Exception ex) 
    {
      ((App) Current).CloseSplashScreen();
      ShowErrorFormAndExit(ex);
    }
    
  }

  private bool IsContextMenuStart => _contextMenuFunction != ContextMenuFunction.None;

  private void ShowQuickEraseWindow()
  {
    Internals.Log?.Info("Starte Fenster für das Kontextmenü");
    QuickWnd = new(_contextMenuFunction, ContextMenuStart.FilePaths(Environment.GetCommandLineArgs()));
    QuickWnd.MoreOptionsRequested += (_, _) => SwitchToMainWindow();
    Current.MainWindow = QuickWnd;
    // The hint closes only once the quick window has rendered, so there is no moment with neither
    // on screen.
    QuickWnd.ContentRendered += (_, _) => { StartHintWindow.Close(); Internals.Log?.Info("Fenster für das Kontextmenü ist sichtbar"); };
    QuickWnd.Show();
    BringToFront(QuickWnd);
  }

  // the small hint the context menu start shows at once, so the command
  // is recognisable while the quick screen still takes some time to appear
  private void ShowStartHint()
  {
    try
    {
      StartHintWindow.Show(
          string.Format(Strings.Quick_StartHint, SharedGlobals.ApplicationName),
          StartHintWindow.ThemeFor(BasicUserSettings.AppViewMode, SystemParameters.HighContrast,
              ResDictSwitch.IsDarkModeOnSystemEnabled));
    }
    catch (Exception ex)
    {
      Internals.Log?.Error("Start hint could not be shown", ex);
    }
  }

  // the quick screen's "more options": initialize the remaining task objects,
  // drop the close-at-finish and start the main window
  private void SwitchToMainWindow()
  {
    Internals.Log?.Info("Kontextmenü: weiter im Hauptfenster");
    // A context menu start created only its own task objects, so the remaining ones are created
    // here before the main window needs them.
    CreateQuickTaskInstances();
    _closeMeWhenFinishClicked = false;

    StartProgram();

    TaskInstances.EnsureWindowsAndInternetTasksAsync();
  }

  private static void BringToFront(Window window)
  {
    // The handle is nonzero only after the window has been shown.
    nint windowHandle = new WindowInteropHelper(window).Handle;
    if (NativeMethods.IsIconic(windowHandle))
      NativeMethods.ShowWindowAsync(windowHandle, NativeMethods.SW_RESTORE);

    window.Activate();
    NativeMethods.SetForegroundWindow(windowHandle);
  }

  #endregion

  #region Show unexpected errors and Exit App

  public static void ShowErrorFormAndExit(Exception ex)
  {
    App app = (App) Current;
    if (app._unhandledErrorShown) return;

    CommonUtilities.LogException(ex);

    ErrorForm? errorBox = new(ex.Message);
    try
    {
      app._unhandledErrorShown = true;
      errorBox.ShowDialog();
    }
    catch { }
    Internals.Log?.Info("Application.Exit()");
    Current.Shutdown();
  }

  /// <summary>
  /// Catches exceptions thrown in the GUI thread
  /// </summary>
  private static void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
  {
    e.Handled = true;
    // Once a power action has been requested the field stays set. From then on no dialog is shown
    // and no further Shutdown call is made from here.
    if (_PendingPowerAction != null) return; // a restart or shutdown is pending
    try
    {
      // if the agent is no longer reachable, give the user a clear
      // "service not available" message instead of the raw error
      if (!AgentStatusService.Instance.IsAgentAvailable)
      {
        App? app = (App) Current;
        if (app._unhandledErrorShown)
          return;

        app._unhandledErrorShown = true;
        try
        {
          // A message box with an owner window is tried first; if that throws, one without an
          // owner is shown.
          System.Windows.MessageBox.Show(Current.MainWindow,
              string.Format(Strings.AgentError,
                  SharedGlobals.ApplicationName, Strings.AgentError_ServiceNotAvailable),
              string.Format(Strings.AgentErrorTitle,
                  SharedGlobals.ApplicationName));
        }
        catch
        {
          System.Windows.MessageBox.Show(
              string.Format(Strings.AgentError,
                  SharedGlobals.ApplicationName, Strings.AgentError_ServiceNotAvailable));
        }
        Current.Shutdown();
        return;
      }
    }
    catch
    {
      // any failure in the reachability check falls through to the generic error path below
    }

    ShowErrorFormAndExit(e.Exception);
  }

  private static void HandlePrepareUninstall()
  {
    try
    {
      Internals.Log?.Info("Prepare uninstall");
      // The token check comes before the administrator check. A failed token returns without a log
      // entry.
      if (!InstallerLaunch.IsAuthorizedMaintenanceCall(CommandLineArgs.MaintenanceToken,
          "MAINTENANCE-TOKEN-PLACEHOLDER"))
        return;

      if (!CommonUtilities.UserIsAdministrator)
      {
        Internals.Log?.Warning("Prepare uninstall: no administrator rights, Fortress Mode is not removed.");
        return;
      }

      FortressModeRemoval.RemoveForUninstall();
    }
    catch (Exception ex)
    {
      Internals.Log?.Error("Prepare uninstall failed: " + ex.Message);
    }
  }

  private static bool IsBlueConEditionAllowedHere()
  {
    // Editions other than BlueCon always pass; the BlueCon edition passes only when the
    // configuration says it runs within BlueCon.
    if (!Edition.IsBlueCon || SharedConfig.IsBlueCon)
      return true;

    MessageBoxEx.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture,
        Strings.BlueConOnly_Message,
        SharedGlobals.ApplicationName,
        SharedGlobals.BlueConName),
        SharedGlobals.ApplicationName,
        MessageBoxButton.OK,
        MessageBoxImage.Error);
    return false;
  }

  protected override void OnExit(ExitEventArgs e)
  {
    StartHintWindow.Close();
    // Closing the hint here covers every exit path, including the early shutdowns during startup.
    base.OnExit(e);
  }

  public void SafeShutdown()
  {
    try
    {
      // A failing ServiceInterface shutdown is only logged, so the application shutdown below
      // still runs.
      try
      {
        ServiceInterface.Shutdown();
      }
      catch (Exception ex)
      {
        Internals.Log?.Error("Failed to shutdown ServiceInterface", ex);
      }

      Internals.Log?.Info("Initiating safe app shutdown");
      Shutdown();
    }
    catch { }
  }

  #endregion
}
