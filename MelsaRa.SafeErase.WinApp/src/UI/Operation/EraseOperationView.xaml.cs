/*
 * Runs the prepared erase task list through the static Controller engine and shows its progress
 * and outcome on a status card and a log grid. For TotalErase runs it also shows a support QR
 * code. The page subscribes to the engine events on first load and folds each progress message
 * into counters and facts under a shared lock, then queues the visible changes to the UI thread.
 * When the engine reports completion, the handlers are removed and the result is classed as
 * cancelled, error, warning or success. The card then switches to report, log and leave actions,
 * and the page may record cleanup history, clear the task list, shut the machine down or close the
 * application.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Progress;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Function.Utilities;
using static MelsaRa.SafeErase.Function.Utilities.Constants;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.EldaDor;
using MelsaRa.SafeErase.WinApp.Services.Migration;
using MelsaRa.SafeErase.WinApp.UI.Fortress;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Support;
namespace MelsaRa.SafeErase.WinApp.UI.Operation;

/// <summary>
/// Page that executes the selected actions. It starts the engine, keeps the progress up to
/// date and shows the result switched to the informative state.
/// </summary>
/// <remarks>
/// The log (<see cref="LogDataGridViewModel"/>) is shared with the log window.
/// </remarks>
public partial class EraseOperationView : UserControl, INavigationPage
{
    /// <summary>
    /// Object used as lock during the release of resources.
    /// </summary>
    private static readonly object LockObject = new();

    /// <summary>
    /// Supplies the method, the analysis flag, report autosave, the shutdown default and the
    /// optional log run. It is still read after the run finishes.
    /// </summary>
    private readonly EraseOperationRequest _request;
    /// <summary>
    /// Fixed once by DetermineKind in the constructor. It picks the titles, the kind name and the
    /// free-space success headline, and decides whether support tracking runs.
    /// </summary>
    private readonly EraseKind _kind;
    private readonly CleanupAreas _cleanupAreas;
    /// <summary>
    /// Effective method after EraseMethodSelector weighed the requested method, the SSD flag and
    /// the SolidErase setting. It goes to the engine, the lead text and the pass fallback, while
    /// the support code reports _request.Method instead.
    /// </summary>
    private readonly EraseMethod _method;
    /// <summary>
    /// Built in code rather than markup, so the same control can sit either in the card's extra
    /// action slot or in the compact header.
    /// </summary>
    private readonly CheckBox _shutdownSwitch;
    private readonly string _taskList;
    /// <summary>
    /// Null when no host is passed; the Host property then falls back to MainWindow.Instance.
    /// </summary>
    private readonly IEraseOperationHost? _host;
    /// <summary>
    /// Its message collection is handed to both LogPanel and any OperationLogWindow, so both show
    /// the same rows.
    /// </summary>
    private readonly LogDataGridViewModel _log = new();
    private readonly StatusCardViewModel _card = new();
    private readonly StatusCardFactViewModel _factProgress = new() { Label = Strings.Op_Fact_Progress };
    private readonly StatusCardFactViewModel _factItems = new() { Label = Strings.Op_Fact_Items };
    private readonly StatusCardFactViewModel _factPass = new() { Label = Strings.Op_Fact_Pass };
    private readonly StatusCardFactViewModel _factElapsed = new() { Label = Strings.Op_Fact_Elapsed };
    private readonly StatusCardFactViewModel _factTime = new() { Label = Strings.Op_Fact_Remaining };
    /// <summary>
    /// Runs from the engine start until the finish handler. It feeds the elapsed fact, the
    /// remaining-time estimate, the result duration and the support duration.
    /// </summary>
    private readonly Stopwatch _duration = new();
    /// <summary>
    /// Refreshes elapsed and remaining time between progress messages. ShowResult stops it.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly RemainingTimeEstimator _remaining = new();
    private readonly DateTime _startTime = DateTime.Now;
    /// <summary>
    /// Null until StartOnce creates it. While it is null, ProgressPercent reports 0 and ShowResult
    /// shows 100 %.
    /// </summary>
    private EraseProgressTracker? _tracker;
    /// <summary>
    /// Remaining time as the engine wrote it, empty until a message carries one. UpdateTimeFacts
    /// uses it only when it contains a digit.
    /// </summary>
    private string _engineTimeLeft = string.Empty;
    private string _statusTimeLeft = Strings.CalculatingRemainingTime;
    private bool _started;
    /// <summary>
    /// Counted by the progress handler and used to choose the result headline. A failed report save
    /// also raises _errors.
    /// </summary>
    private int _errors;
    private int _warnings;
    private string? _reportPath;
    /// <summary>
    /// Raw tracker progress rather than the display value, so the estimator works from the engine's
    /// own percentage.
    /// </summary>
    private int _latestProgress;
    /// <summary>
    /// Starts from the request and then follows the switch. It is read at finish to decide on
    /// saving the report and shutting down.
    /// </summary>
    private bool _shutdownAfter;
    private StatusCardActionViewModel? _logAction;
    private OperationLogWindow? _logWindow;
    /// <summary>
    /// Remembered so that a log window opened after the result already filters to problems.
    /// </summary>
    private bool _problemsOnly;

    /// <summary>
    /// Task that still copies the truth log to the shared folder. Shutting down before the
    /// copy is finished would leave the file on the RAM drive.
    /// </summary>
    private Task? _shareCopy;

    /// <summary>
    /// True for a TotalErase run creating the support code.
    /// </summary>
    private bool _supportRun;

    /// <summary>
    /// Only the most recent errors are kept for the support code; the detail report keeps
    /// the rest.
    /// </summary>
    private const int MaxSupportErrors = 32;
    /// <summary>
    /// Filled in StartOnce with the DiskTarget entries of every disk task. Each one appears in the
    /// support code with its outcome.
    /// </summary>
    private List<DiskTarget> _supportDisks = new();
    /// <summary>
    /// Disk ids whose successful message also finished a task.
    /// </summary>
    private readonly HashSet<int> _erasedDisks = new();
    /// <summary>
    /// Maps a disk id to its error code. A disk present here is reported as failed even if it is
    /// also in _erasedDisks.
    /// </summary>
    private readonly Dictionary<int, uint> _failedDisks = new();
    /// <summary>
    /// Most recent support errors in arrival order, bounded by MaxSupportErrors in AddSupportError.
    /// </summary>
    private readonly List<SupportError> _supportErrors = new();

    public EraseOperationView(EraseOperationRequest request, IEraseOperationHost? host = null)
    {
        InitializeComponent();

        _request = request;
        _host = host;
        // Copied so the switch can change the choice without touching the request.
        _shutdownAfter = request.ShutdownAfter;
        // Reads the static task list as it stands now, so the kind stays fixed after the list is
        // cleared at the end of a real run.
        _kind = DetermineKind();
        // The task list at launch; the cleanup history is updated when the run finishes,
        // never when it aborts.
        _cleanupAreas = CleanupAreas.Of(TasksToExecute.MarkedForExecution, SessionUser.IsOtherUser);
        _method = EraseMethodSelector.ResolveMethod(request.Method, request.IsSsd, SharedConfig.UserSettings.SolidErase);

        // Attached before the run, so rows written later by any handler appear in the panel
        // without further wiring.
        LogPanel.Attach(_log.LogMessages);
        // Captured now and written as the first log row when the run starts.
        _taskList = Strings.RunningTasks + " " + string.Join(", ", TasksToExecute.MarkedForExecution.Select(task => task.Name));

        // The switch is hosted by the card's action row or, in the compact layout, by the header.
        var shutdownText = SharedConfig.IsFortressMode || SharedConfig.IsBlueCon ? Strings.ShutDownNoSave : Strings.Op_ShutdownAfter;
        _shutdownSwitch = new CheckBox
        {
            Content = shutdownText,
            IsChecked = _shutdownAfter,
            VerticalAlignment = VerticalAlignment.Center
        };
        _shutdownSwitch.SetResourceReference(StyleProperty, "SettingsCheckBoxTextStyle");
        System.Windows.Automation.AutomationProperties.SetName(_shutdownSwitch, shutdownText);
        // These two handlers keep _shutdownAfter in step with the switch, so unticking it during
        // the run cancels the shutdown at finish.
        _shutdownSwitch.Checked += (_, _) => _shutdownAfter = true;
        _shutdownSwitch.Unchecked += (_, _) => _shutdownAfter = false;

        // UpdateTimeFacts also runs on every progress message; the timer covers the gaps between
        // messages.
        _clock.Tick += (_, _) => UpdateTimeFacts();
        _card.Illustration = UiIcons.Get("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/illustrations/secure-erase-112.png");
        // Compact hosts hide the status card and bind the same view model to the header control,
        // so every later card change reaches whichever one is shown.
        if (IsCompact)
        {
            StatusCard.Visibility = Visibility.Collapsed;
            CompactStatus.Visibility = Visibility.Visible;
            CompactStatus.DataContext = _card;
            ShowLogButton.Visibility = Visibility.Visible;
        }
        else
        {
            StatusCard.DataContext = _card;
        }

        ShowRunningState();
        // Loaded can fire again when the control re-enters the visual tree; StartOnce ignores
        // every call after the first.
        Loaded += (_, _) => StartOnce();
    }

    /// <summary>
    /// True when the user cancelled the running operation.
    /// </summary>
    public static bool UserCancelOperation { get; private set; }

    /// <summary>
    /// True while the engine is still executing.
    /// </summary>
    public bool IsRunning { get; private set; }

    /// <summary>
    /// Current progress in percent. The wizard uses it for the step indicator.
    /// </summary>
    public int ProgressPercent => _tracker?.Progress ?? 0;

    /// <summary>
    /// Title of the page. Changes to the result once the run finished.
    /// </summary>
    public string PageTitle => !IsRunning && _started ? Strings.Op_Title_Done : RunningTitle;

    /// <summary>
    /// Raised when the run finished, regardless of success, error or cancellation.
    /// </summary>
    public event EventHandler? Finished;

    /// <summary>
    /// Raised whenever new progress information is available, so the host can track it.
    /// </summary>
    public event EventHandler? ProgressChanged;

    /// <summary>
    /// Raised when the user asks to leave the finished page. What that means is up to the
    /// host: the cleaning window returns to its start, a standalone window closes.
    /// </summary>
    public event EventHandler? CloseRequested;

    public int HelpTopicId => 211;

    /// <summary>
    /// Prefers the host given to the constructor; otherwise it uses the main window singleton.
    /// </summary>
    private IEraseOperationHost Host => _host ?? MainWindow.Instance!;

    /// <summary>
    /// Without a host the full layout is used.
    /// </summary>
    private bool IsCompact => Host?.IsCompact ?? false;

    public void OnNavigatedTo(object? parameter)
    {
    }

    public bool CanNavigateAway() => true;

    private string RunningTitle
    {
        get
        {
            // An analysis-only run gets the simulation title whatever tasks are queued.
            if (_request.OnlyAnalyze)
            {
                return Strings.Op_Title_Simulation;
            }

            return _kind switch
            {
                EraseKind.FreeSpace => Strings.Op_Title_FreeSpace,
                EraseKind.Drives => Strings.Op_Title_Drives,
                EraseKind.Privacy => Strings.Op_Title_Privacy,
                EraseKind.CleanAll => Strings.Op_Title_CleanAll,
                EraseKind.TotalErase => Strings.Op_Title_TotalErase,
                _ => Strings.Op_Title_Files
            };
        }
    }

    private string KindName
    {
        get
        {
            if (_request.OnlyAnalyze)
            {
                return Strings.Op_Kind_Simulation;
            }

            return _kind switch
            {
                EraseKind.FreeSpace => Strings.Nav_FreeSpace,
                EraseKind.Drives => Strings.Nav_Drives,
                EraseKind.Privacy => Strings.Nav_Privacy,
                EraseKind.CleanAll => Strings.Op_Kind_CleanAll,
                EraseKind.TotalErase => Strings.Op_Kind_TotalErase,
                _ => Strings.Nav_FilesFolders
            };
        }
    }

    /// <summary>
    /// Checks in priority order, so a mixed list is decided by the first match. For example, a disk
    /// task plus a free-space task yields Drives in normal mode and TotalErase in Fortress or
    /// BlueCon mode. An automatically created collection is CleanAll whatever it contains.
    /// </summary>
    private static EraseKind DetermineKind()
    {
        if (TasksToExecute.IsAutomaticCreatedCollection)
        {
            return EraseKind.CleanAll;
        }

        var tasks = TasksToExecute.MarkedForExecution;
        if (tasks.Any(task => task is DiskEraseTask))
        {
            return SharedConfig.IsFortressMode || SharedConfig.IsBlueCon ? EraseKind.TotalErase : EraseKind.Drives;
        }

        if (tasks.Any(task => task is FreeSpaceWipingTask))
        {
            return EraseKind.FreeSpace;
        }

        // Privacy is decided by the parent task, so any child of the internet or the
        // Windows-and-app deletion groups qualifies.
        if (tasks.Any(task => task.Parent is DeleteInternetFilesTask or DeleteWindowsAndAppFilesTask))
        {
            return EraseKind.Privacy;
        }

        return EraseKind.Files;
    }

    private void ShowRunningState()
    {
        _card.Symbol = StatusCardSymbol.Running;
        // Stays indeterminate until the first accepted progress message switches it off.
        _card.IsProgressIndeterminate = true;
        _card.ShowProgress = true;
        _card.Headline = Strings.Op_Headline_Running;
        _card.SymbolToolTip = Strings.Op_Headline_Running;
        // The "t" format gives the start time as a short time in the current culture.
        _card.LeadText = string.Format(Strings.Op_Meta, KindName, new TMethod(_method).Name, _startTime.ToString("t"));
        _card.Facts = new[] { _factProgress, _factItems, _factPass, _factElapsed, _factTime };
        _card.PrimaryActionText = Strings.Op_RunInBackground;
        _card.IsPrimaryActionQuiet = true;
        // During the run the primary action only hands the page to the host's background mode.
        // ShowResult later replaces it with the report action.
        _card.PrimaryCommand = new RelayCommand(() => Host?.RunInBackground());
        // NewLogAction also stores the action in _logAction, which ToggleLog uses to find it.
        _card.Alternatives = new[] { NewLogAction() };
        _factProgress.Value = "0 %";
        if (IsCompact)
        {
            // The header has no card action row; the switch moves into the presenter the card
            // template otherwise offers.
            CompactShutdown.Content = _shutdownSwitch;
            // The compact header shows the switch only when a shutdown was already requested at
            // launch.
            CompactShutdown.Visibility = _shutdownAfter ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            _card.ExtraActionContent = _shutdownSwitch;
        }
    }

    private void StartOnce()
    {
        if (_started)
        {
            return;
        }

        // Set before the busy check, so a refused start also counts as started. Because IsRunning
        // is false there, PageTitle then shows the done title.
        _started = true;
        // Checked before any subscription, so a refused start leaves the engine events untouched.
        if (Controller.IsBusy)
        {
            ShowStartRefused();
            return;
        }

        IsRunning = true;
        // The flag is static; resetting it keeps an earlier run's cancellation from marking this
        // one.
        UserCancelOperation = false;
        _duration.Start();
        // Called once immediately so the elapsed fact shows zero before the first tick.
        UpdateTimeFacts();
        _clock.Start();

        _log.UpdateLogDatagridRow(_taskList, true);

        var tasksToExecute = TasksToExecute.MarkedForExecution;
        var automaticCreatedCollection = TasksToExecute.IsAutomaticCreatedCollection;
        _tracker = new EraseProgressTracker(tasksToExecute, automaticCreatedCollection);
        // Support tracking starts before the engine runs, so the request's existing log problems
        // become the first support entries. They carry no disk id and code 0.
        if (_kind == EraseKind.TotalErase)
        {
            _supportRun = true;
            _supportDisks = tasksToExecute.OfType<DiskEraseTask>()
                .SelectMany(task => task.UserSelectedEraseTargets ?? new())
                .OfType<DiskTarget>()
                .ToList();
            foreach (var problem in _request.Logs?.Problems ?? Array.Empty<string>())
            {
                AddSupportError(Constants.DISKID_NOT_DEFINED, 0, problem);
            }
        }

        // Subscribing before Controller.Start means no early message or finish is missed. Each
        // failure path below removes both handlers again.
        Controller.EngineProgressMessage += Controller_EngineProgressMessage;
        Controller.EngineFinished += Controller_EngineFinished;
        try
        {
            // The same request problems also appear as error rows before any engine output.
            foreach (var problem in _request.Logs?.Problems ?? Array.Empty<string>())
            {
                _log.UpdateLogDatagridRow(problem, false);
            }

            var autoSave = _request.AutoSaveReport;
            if (!Controller.Start(tasksToExecute, _method, _request.OnlyAnalyze, autoSave, _request.Logs?.Folder ?? string.Empty, automaticCreatedCollection))
            {
                // Another erase is running (QUALERIO-849): the engine refused the start without
                // executing anything, so just unwind the subscription and the running state.
                Controller.EngineProgressMessage -= Controller_EngineProgressMessage;
                Controller.EngineFinished -= Controller_EngineFinished;
                IsRunning = false;
                ShowStartRefused();
            }
        }
        catch (ArgumentNullException exc)
        {
            // The handlers are removed and Finished is raised here directly, since this page no
            // longer listens for the engine's finish.
            CommonUtilities.LogException(exc);
            Controller.EngineProgressMessage -= Controller_EngineProgressMessage;
            Controller.EngineFinished -= Controller_EngineFinished;
            IsRunning = false;
            ShowResult(StatusCardSymbol.Error, Strings.EndsWithErrors);
            Finished?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The engine refused to start because another erase is still running (QUALERIO-849). The
    /// status card explains this; the only action offered leaves the page.
    /// </summary>
    private void ShowStartRefused()
    {
        LoggingService.WriteToLog("Erase operation not started: another one is running (QUALERIO-849)");
        // Clearing the flag keeps ShowResult from rendering a support code for a run that never
        // started.
        _supportRun = false;

        // ShowResult builds the full result card; the lines after it strip the hint, the meta
        // text, the log action and the report button, so leaving is the only action.
        ShowResult(StatusCardSymbol.Error, Strings.Op_RunningStartRefused);
        _card.BodyText = string.Empty;
        _card.PrimaryActionText = Host?.LeaveResultText ?? Strings.Op_ToStart;
        _card.PrimaryCommand = new RelayCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty));
        _card.Alternatives = Array.Empty<StatusCardActionViewModel>();
        _card.MetaText = string.Empty;
        ReportButton.Visibility = Visibility.Collapsed;
        Finished?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The locals are filled inside the lock and captured by the queued lambda. The UI update
    /// therefore shows this message's values even if later messages change the tracker first.
    /// </summary>
    private void Controller_EngineProgressMessage(object? sender, Controller.EngineProgressEventArgs e)
    {
        int progress;
        int totalItems;
        int? itemNumber;
        Controller.EngineProgressEventArgs.EngineProgress p;
        int rawProgress;
        lock (LockObject)
        {
            if (_tracker is null)
            {
                return;
            }

            // Update returns null for messages that should not change the display. Those skip
            // counters, log rows and support tracking and raise no ProgressChanged.
            itemNumber = _tracker.Update(e);
            if (itemNumber is null)
            {
                return;
            }

            totalItems = _tracker.TotalItems;
            progress = _tracker.DisplayProgress;
            rawProgress = _tracker.Progress;
            p = e.Progress;

            // Progress is queued to the UI thread in order while LockObject is held, so counters,
            // log rows and support tracking stay in step with what the card shows. It is not
            // waited for: the finish handler takes LockObject on the UI thread.
            Dispatcher.BeginInvoke(
                     new Action(() =>
                     {
                         _card.IsProgressIndeterminate = false;
                         _card.ProgressValue = progress;
                         _factProgress.Value = progress + " %";
                         // The engine's closing summary names no task; it leaves the item and pass facts as they are.
                         if (totalItems > 0 && p.Task != null)
                         {
                             // The display adds one to the tracker's item number. For example,
                             // item number 4 with 20 items is formatted through Op_XOfY with 5 and
                             // 20.
                             _factItems.Value = string.Format(Strings.Op_XOfY, itemNumber.Value + 1, totalItems);
                         }

                         if (!string.IsNullOrEmpty(p.Pass) && p.Task != null)
                         {
                             _factPass.Value = p.Pass;
                         }
                         else if (string.IsNullOrEmpty(_factPass.Value) && Constants.MethodCycles.TryGetValue(_method, out var methodCycles))
                         {
                             _factPass.Value = string.Format(Strings.Op_XOfY, 1, methodCycles);
                         }

                         _latestProgress = rawProgress;
                         _engineTimeLeft = p.TimeLeft ?? string.Empty;
                         // Both texts are stored; UpdateTimeFacts decides which one reaches the
                         // remaining-time fact.
                         _statusTimeLeft = GetStatusTimeLeftText(p);
                         UpdateTimeFacts();

                         // Shows the current object, or the task name when the message names no
                         // object.
                         _card.ProgressText = string.IsNullOrEmpty(p.CurrentObject) ? p.CurrentTaskName ?? string.Empty : p.CurrentObject;
                     }
                         ));

            // In BlueCon mode only failed results become log rows; in other modes every accepted
            // message does.
            if (!p.Result || !SharedConfig.IsBlueCon)
            {
                _log.UpdateLogDatagridRow(p);
            }

            // A message raises at most one counter: a failed item takes precedence over a warning.
            if (p.CountsAsFailedItem)
            {
                _errors++;
            }
            else if (p.IsWarning)
            {
                _warnings++;
            }

            if (_supportRun)
            {
                TrackForSupport(p);
            }
        }

        // Lets the embedding window track the progress outside the start page. The event
        // carries no text: subscribers read the already-updated card bindings.
        ProgressChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Shows the engine's remaining-time reading once it produces one; until then the page's
    /// own estimate or the status text fills the gap.
    /// </summary>
    private void UpdateTimeFacts()
    {
        // The estimator is updated on every call, even when the engine text wins, so its state
        // keeps following elapsed time and progress.
        var elapsed = _duration.Elapsed;
        _factElapsed.Value = EraseJobInfo.FormatDuration(elapsed);
        var estimate = _remaining.Update(elapsed, _latestProgress);
        // The digit test separates a real reading such as "00:04:10" from status words. Text made
        // only of letters falls through to the estimate or the status.
        if (_engineTimeLeft.Any(char.IsDigit))
        {
            _factTime.Value = _engineTimeLeft;
        }
        else if (estimate is { } remainingEstimate)
        {
            _factTime.Value = EraseJobInfo.FormatEstimate(remainingEstimate);
        }
        else
        {
            _factTime.Value = _statusTimeLeft;
        }
    }

    private static string GetStatusTimeLeftText(Controller.EngineProgressEventArgs.EngineProgress p)
    {
        // The engine's own reading wins here whatever its content; UpdateTimeFacts applies the
        // digit test later.
        if (!string.IsNullOrEmpty(p.TimeLeft))
        {
            return p.TimeLeft;
        }

        // An empty status and the start or deleting phrases say nothing about time, so they map to
        // the calculating text. Any other status is shown as it stands.
        if (string.IsNullOrEmpty(p.CurrentStatus) ||
            p.CurrentStatus == Strings.Start ||
            p.CurrentStatus == Strings.DeletingObjects ||
            p.CurrentStatus == Strings.DeletingObject)
        {
            return Strings.CalculatingRemainingTime;
        }

        return p.CurrentStatus;
    }

    private void Controller_EngineFinished(object? sender, Controller.EngineProgressEventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Dispatcher.Invoke reruns the handler on the UI thread and blocks the raising thread
            // until it returns.
            Dispatcher.Invoke(() => Controller_EngineFinished(sender, e));
            return;
        }

        LoggingService.WriteToLog("EraseOperationView.EngineFinished start");
        lock (LockObject)
        {
            // The handlers are removed first so no further messages reach this page. The lock lets
            // a progress call already inside it finish before the counters are read.
            Controller.EngineProgressMessage -= Controller_EngineProgressMessage;
            Controller.EngineFinished -= Controller_EngineFinished;

            // Saved paths and the record note become success rows; the record error becomes an
            // error row.
            if (!string.IsNullOrEmpty(e.Progress.SavedEraseLogPath))
            {
                _log.UpdateLogDatagridRow(string.Format(Strings.CompleteLogSaved, e.Progress.SavedEraseLogPath), true);
            }

            if (!string.IsNullOrEmpty(e.Progress.SavedErasureRecordPath))
            {
                _log.UpdateLogDatagridRow(string.Format(Strings.ErasureRecordSaved, e.Progress.SavedErasureRecordPath), true);
            }

            if (!string.IsNullOrEmpty(e.Progress.ErasureRecordNote))
            {
                _log.UpdateLogDatagridRow(e.Progress.ErasureRecordNote, true);
            }

            if (!string.IsNullOrEmpty(e.Progress.ErasureRecordError))
            {
                _log.UpdateLogDatagridRow(e.Progress.ErasureRecordError, false);
            }

            // Flushes queued rows so they are in the grid before the result card is built.
            _log.FlushPendingUpdates();

            // A cancelled run keeps the progress where it stopped.
            if (!UserCancelOperation)
                _tracker?.SetFinished();
            _duration.Stop();
            // Set here so PageTitle already yields the done title when ShowResult assigns the tab
            // title.
            IsRunning = false;
            // Keep the report path the engine names.
            if (!string.IsNullOrEmpty(e.Progress.SavedReportPath))
            {
                _reportPath = e.Progress.SavedReportPath;
            }

            // A failed complete log is shown as an error row and also added to the support errors.
            // Only a support run renders those errors.
            if (!string.IsNullOrEmpty(e.Progress.EraseLogError))
            {
                _log.UpdateLogDatagridRow(string.Format(Strings.CompleteLogFailed, e.Progress.EraseLogError), false);
                _log.FlushPendingUpdates();
                AddSupportError(Constants.DISKID_NOT_DEFINED, 0, string.Format(Strings.CompleteLogFailed, e.Progress.EraseLogError));
            }

            // Without autosave, a shutdown would leave no saved report, so it is saved now. A
            // failed save raises _errors and so turns the headline below into an error.
            if (!_request.AutoSaveReport && _shutdownAfter)
            {
                SaveReport();
            }

            StatusCardSymbol symbol;
            string headline;
            if (UserCancelOperation)
            {
                symbol = StatusCardSymbol.Cancelled;
                headline = Strings.Op_Headline_Cancelled;
            }
            else if (!e.Progress.Result || _errors != 0)
            {
                symbol = StatusCardSymbol.Error;
                // If the engine reports failure but no item was counted, _errors is 0 and Math.Max
                // makes it 1, so the singular headline is used. With 3 failed items the plural
                // format gets 3.
                var error = Math.Max(_errors, 1);
                headline = string.Format(error == 1 ? Strings.Op_Headline_Errors_One : Strings.Op_Headline_Errors, error);
            }
            else if (_warnings != 0)
            {
                symbol = StatusCardSymbol.Warning;
                headline = string.Format(Strings.Op_Headline_Warnings, _warnings);
            }
            else
            {
                symbol = StatusCardSymbol.Success;
                // Free-space runs have their own text. Otherwise the item total is grouped, so
                // 12345 becomes 12,345 in an English culture, and a total of zero uses the text
                // without a count.
                var total = _tracker?.TotalItems ?? 0;
                headline = _kind == EraseKind.FreeSpace
                    ? Strings.Op_Headline_FreeSpaceSuccess
                    : total > 0 ? string.Format(Strings.Op_Headline_Success, total.ToString("#,##0")) : Strings.Op_Headline_SuccessNoCount;
            }

            // Must run before the shutdown decision below, because in Fortress mode it starts the
            // share copy that sets _shareCopy.
            ShowResult(symbol, headline);

            // Only a run that ran to completion counts: an abort or an analysis leaves the
            // record untouched.
            if (CleanupHistory.RecordsRun(_request.OnlyAnalyze, UserCancelOperation, _cleanupAreas)
                && !SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon)
            {
                // The areas captured at construction are stored with the current time, but only
                // outside Fortress and BlueCon modes.
                var history = CleanupHistory.Load();
                history.Record(_cleanupAreas, DateTime.Now);
                history.Save();
            }

            // The task list is consumed by an erase run.
            if (!_request.OnlyAnalyze)
            {
                TasksToExecute.Clear();
            }

            // A cancelled run never shuts down, even with the switch on.
            if (_shutdownAfter && !UserCancelOperation)
            {
                // Without a pending share copy the shutdown starts at once; otherwise it waits for
                // the copy, and the returned task is discarded.
                if (_shareCopy is null)
                {
                    ShutDownComputer();
                }
                else
                {
                    _ = ShutDownAfterShareCopyAsync(_shareCopy);
                }
            }

            // When the host closes after a finish and automatic close is enabled, the report is
            // saved and the application closed. The handler then returns without raising Finished
            // or writing the end log line.
            if (Host is { CloseWhenFinished: true } && SharedConfig.UserSettings.AutomaticClose)
            {
                SaveReport();
                Host.CloseApplication();
                return;
            }
        }

        Finished?.Invoke(this, EventArgs.Empty);
        LoggingService.WriteToLog("EraseOperationView.EngineFinished end");
    }

    private void ShowResult(StatusCardSymbol symbol, string headline)
    {
        // Shared by the finish handler, the refused start and the start exception path, so it must
        // not assume the engine actually ran.
        _clock.Stop();
        _card.Symbol = symbol;
        _card.SymbolToolTip = headline;
        _card.Headline = headline;
        _card.IsProgressIndeterminate = false;
        _card.ProgressValue = 100;
        _card.ShowProgress = false;
        _card.ProgressText = string.Empty;
        // With no tracker the fact shows 100 %.
        _factProgress.Value = (_tracker?.Progress ?? 100) + " %";
        // The result facts drop elapsed and remaining time and add a duration computed once from
        // the stopped stopwatch.
        _card.Facts = new[]
        {
            _factProgress,
            _factItems,
            _factPass,
            new StatusCardFactViewModel { Label = Strings.Op_Fact_Duration, Value = EraseJobInfo.FormatDuration(_duration.Elapsed) }
        };
        _card.BodyText = symbol switch
        {
            StatusCardSymbol.Error => Strings.Op_ErrorHint,
            StatusCardSymbol.Cancelled => Strings.Op_CancelledHint,
            _ => string.Empty
        };
        // Clearing the extra content takes the shutdown switch out of the card.
        _card.ExtraActionContent = null;
        _card.PrimaryActionText = Strings.Op_ShowReport;
        _card.IsPrimaryActionQuiet = false;
        _card.PrimaryCommand = new RelayCommand(ShowReport);
        _card.Alternatives = new[]
        {
            NewLogAction(),
            new StatusCardActionViewModel { Text = Host?.LeaveResultText ?? Strings.Op_ToStart, Command = new RelayCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty)) }
        };
        _card.MetaText = string.IsNullOrEmpty(_reportPath) ? string.Empty : string.Format(Strings.Op_ReportSavedAt, _reportPath);

        // The Fortress log truth lives on a RAM drive: the copy to the shared folder and an
        // explicit save are how it survives the reboot.
        if (SharedConfig.IsFortressMode && _request.Logs is { } logs)
        {
            // Replaces the report meta text with where the logs sit: on the target or on the RAM
            // drive.
            if (!string.IsNullOrEmpty(logs.Folder))
            {
                _card.MetaText = string.Format(logs.IsOnTarget ? Strings.FortressLogs_SavedAt : Strings.FortressLogs_OnRamDisk, logs.Folder);
            }

            // Copying the alternatives keeps the log and leave actions and appends the save
            // action.
            var alternatives = new List<StatusCardActionViewModel>(_card.Alternatives);
            alternatives.Add(new StatusCardActionViewModel { Text = Strings.FortressLogs_Save, Command = new RelayCommand(SaveLogs) });
            _card.Alternatives = alternatives;
            if (!string.IsNullOrEmpty(logs.ShareFolder))
            {
                // The copy starts here and is not awaited. The finish handler reads _shareCopy
                // afterwards to delay a shutdown.
                _shareCopy = CopyLogsToShareAsync(logs);
            }
        }

        ShowSupportCode(symbol);

        if (IsCompact)
        {
            // The header offers report and close; the shutdown switch has no meaning once the
            // run is over.
            CompactShutdown.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
            ReportButton.Visibility = Visibility.Visible;
            CloseButton.Content = Host?.LeaveResultText ?? Strings.Close;
            CloseButton.IsDefault = true;
            CloseButton.Visibility = Visibility.Visible;
        }
        else
        {
            Footer.Visibility = Visibility.Collapsed;
        }

        // With warnings or errors the log shows only the problems.
        if (symbol is StatusCardSymbol.Warning or StatusCardSymbol.Error)
        {
            // The flag is kept for a log window opened later, and any open window is switched now.
            _problemsOnly = true;
            LogPanel.ProblemsOnly = true;
            if (_logWindow is not null)
            {
                _logWindow.ProblemsOnly = true;
            }
        }

        // Every caller has already set IsRunning to false, so PageTitle yields the done title
        // here.
        if (Parent is TabItemContentControl tabItem)
        {
            tabItem.Title = PageTitle;
        }
    }

    /// <summary>
    /// Copies the truth file to the shared folder with the full orchestration outcome. A
    /// failure names what went wrong, logs the reason and leaves the run reachable on the
    /// RAM drive.
    /// </summary>
    private async Task CopyLogsToShareAsync(FortressLogRun logs)
    {
        // The method starts on the UI thread, and after the await the WPF synchronization context
        // resumes it there, so the card and log updates below run on the UI thread.
        _card.MetaText = string.Format(Strings.FortressLogs_CopyingToShare, logs.ShareFolder);
        var outcome = await FortressLogs.CopyRunToShareAsync(logs);
        // Prepared for both failure branches, which append it so the user can still find the run.
        var stillAvailable = string.Format(Strings.FortressLogs_OnRamDisk, logs.Folder);
        if (outcome.Success)
        {
            _card.MetaText = string.Format(Strings.FortressLogs_SavedAt, logs.ShareFolder);
            _log.UpdateLogDatagridRow(string.Format(Strings.FortressLogs_Saved, outcome.Result!.Copied, logs.ShareFolder), true);
        }
        else if (outcome.Result is { Copied: > 0 } partial)
        {
            // Example: with 3 files copied and two failures, the message names 3, the share and
            // the two failed entries, one per line.
            var message = string.Format(Strings.FortressLogs_PartlySaved, partial.Copied, logs.ShareFolder, string.Join(Environment.NewLine, partial.Failed));
            _card.MetaText = message + " " + stillAvailable;
            _log.UpdateLogDatagridRow(message, false);
        }
        else
        {
            // The reason comes from the outcome error first, then the joined failed entries, then
            // the nothing-to-save text.
            var reason = outcome.Error ?? string.Join(" ", outcome.Result?.Failed ?? Array.Empty<string>());
            if (string.IsNullOrWhiteSpace(reason))
            {
                reason = Strings.FortressLogs_NothingToSave;
            }

            var message = string.Format(Strings.FortressLogs_SaveFailed, logs.ShareFolder, reason);
            _card.MetaText = message + " " + stillAvailable;
            _log.UpdateLogDatagridRow(message, false);
        }

        _log.FlushPendingUpdates();
    }

    /// <summary>
    /// Shuts the computer down only once the truth log reached the shared folder; the
    /// shutdown still happens when the copy failed, so an unreachable share never blocks
    /// the exit.
    /// </summary>
    private async Task ShutDownAfterShareCopyAsync(Task shareCopy)
    {
        try
        {
            // An exception from the copy is only logged; the shutdown follows in every case.
            await shareCopy;
        }
        catch (Exception exc)
        {
            CommonUtilities.LogException(exc);
        }

        ShutDownComputer();
    }

    /// <summary>
    /// Records the outcome of one target for the support code; the detail report stays the
    /// source for investigating.
    /// </summary>
    private void TrackForSupport(Controller.EngineProgressEventArgs.EngineProgress p)
    {
        // Messages without a disk id still add support errors but leave the per-disk state alone.
        var perDisk = p.DiskId != Constants.DISKID_NOT_DEFINED;
        if (!p.Result)
        {
            AddSupportError(p.DiskId, p.ErrorCode, string.IsNullOrEmpty(p.DataGridLogMessage) ? p.CurrentStatus ?? string.Empty : p.DataGridLogMessage);
            // Example: a first failure with code 0 is stored, a later one with code 5 replaces it,
            // and a still later code 7 leaves 5 in place.
            if (perDisk && (!_failedDisks.TryGetValue(p.DiskId, out var recorded) || recorded == 0))
            {
                // A code of 0 says nothing about the result, so a later non-zero code
                // replaces it.
                _failedDisks[p.DiskId] = p.ErrorCode;
            }
        }
        else if (perDisk && p.TaskExecutionFinished)
        {
            // Only a successful message that also finishes a task marks the disk erased. Earlier
            // successful progress leaves the disk pending.
            _erasedDisks.Add(p.DiskId);
        }
    }

    private void AddSupportError(int diskId, uint code, string message)
    {
        // A message with no text and code 0 carries nothing for the support code and is dropped.
        if (string.IsNullOrWhiteSpace(message) && code == 0)
        {
            return;
        }

        _supportErrors.Add(new SupportError(diskId, code, message));
        // With 32 entries stored, the next add removes the oldest, so the list holds the latest 32
        // in arrival order.
        if (_supportErrors.Count > MaxSupportErrors)
        {
            _supportErrors.RemoveAt(0);
        }
    }

    /// <summary>
    /// Shows the TotalErase support code when the run produced one. Nothing happens for all
    /// other run types — the card stays as before.
    /// </summary>
    private void ShowSupportCode(StatusCardSymbol symbol)
    {
        // Collapsed first, so the card stays hidden for other run types and when building the code
        // fails.
        SupportCard.Visibility = Visibility.Collapsed;
        if (!_supportRun)
        {
            return;
        }

        try
        {
            var payload = SupportQrPayload.Build(CreateSupportInfo(symbol), 620);
            // The payload also goes to the log.
            LoggingService.WriteToLog("Support QR code: " + payload.Replace('\n', ' '));
            var bitmap = SupportQrCode.Render(payload);
            // The display size comes from the bitmap's pixel width; the caption width follows it
            // so the text wraps under the code.
            var logicalSize = SupportQrCode.DisplaySize(bitmap.PixelWidth);
            SupportImage.Source = bitmap;
            SupportImage.Width = logicalSize;
            SupportImage.Height = logicalSize;
            SupportText.MaxWidth = logicalSize;
            // The full payload is exposed as help text for assistive tools.
            System.Windows.Automation.AutomationProperties.SetHelpText(SupportImage, payload);
            SupportCard.Visibility = Visibility.Visible;
        }
        catch (Exception exc)
        {
            // The result page works without the code; the failure only reaches the log.
            CommonUtilities.LogException(exc);
        }
    }

    private SupportRunInfo CreateSupportInfo(StatusCardSymbol symbol)
    {
        List<SupportError> errors;
        List<SupportDisk> disks;
        lock (LockObject)
        {
            // Copies are taken under the lock so the collections are not read while the progress
            // handler writes them.
            errors = _supportErrors.ToList();
            // Failed takes precedence over erased, and erased over pending. A disk with no failure
            // gets code 0 from GetValueOrDefault.
            disks = _supportDisks.Select(disk => new SupportDisk(
                disk.DiskId,
                disk.DiskName,
                disk.Size,
                disk.StorageBusType,
                disk.DiskType == XmlDiskType.SolidStateDrive,
                _failedDisks.ContainsKey(disk.DiskId) ? SupportDiskResult.Failed :
                    _erasedDisks.Contains(disk.DiskId) ? SupportDiskResult.Erased : SupportDiskResult.Pending,
                _failedDisks.GetValueOrDefault(disk.DiskId))).ToList();
        }

        var method = _request.Method.ToString();
        // A requested method that isn't Solid gains the " SSD:Solid" suffix when the SolidErase
        // setting is on and any selected disk is an SSD.
        if (_request.Method != EraseMethod.Solid && SharedConfig.UserSettings.SolidErase && disks.Any(disk => disk.IsSsd))
        {
            method += " SSD:Solid";
        }

        return new SupportRunInfo
        {
            Product = Constants.ProductName,
            Version = Constants.AssemblyFileVersion,
            Edition = SharedGlobals.BaseApplicationEdition,
            Environment = SharedConfig.IsFortressMode ? "FM" : SharedConfig.IsBlueCon ? "PE" : null,
            Start = _startTime,
            Duration = _duration.Elapsed,
            Method = method,
            Status = symbol switch
            {
                StatusCardSymbol.Success => SupportRunStatus.Success,
                StatusCardSymbol.Warning => SupportRunStatus.Warnings,
                StatusCardSymbol.Error => SupportRunStatus.Errors,
                _ => SupportRunStatus.Aborted
            },
            ErrorCount = _errors,
            Logs = _request.Logs is not { Folder.Length: > 0 } logs ? SupportLogLocation.None :
                logs.IsOnTarget ? SupportLogLocation.Target : SupportLogLocation.RamDisk,
            Disks = disks,
            Errors = errors
        };
    }

    private void ShutDownComputer()
    {
        if (SharedConfig.IsBlueCon)
        {
            // BlueCon shuts Windows PE down through wpeutil. Fortress mode only asks the host to
            // close the application.
            Process.Start("wpeutil.exe", "shutdown");
        }
        else if (SharedConfig.IsFortressMode)
        {
            Host?.CloseApplication();
        }
        else
        {
            // shutdown.exe with -s -f -t 10 powers the machine off after ten seconds, forcing open
            // applications to close and showing the formatted comment.
            Process.Start("shutdown.exe", string.Format("-s -f -t 10 -c \"{0}\"", string.Format(Strings.ShutdownRequestedByVelmeLio, SharedGlobals.ApplicationName)));
        }
    }

    /// <summary>
    /// Asks the user whether the running operation shall be stopped. Returns false when the
    /// operation shall keep running, e.g. when the navigation away should be cancelled.
    /// </summary>
    public bool Stop()
    {
        // When the engine isn't busy, true is returned at once without a dialog.
        if (Controller.IsBusy)
        {
            LoggingService.WriteToLog("Stop");

            ThreeButtonMessageBox msgBox = new(new()
            {
                Caption = Strings.ExecutionAbortQuestionCaption,
                MessageText = Strings.ExecutionAbortQuestion,
                ButtonRightText = Strings.DontStop,
                ButtonRightResult = Strings.DontStop,
                ButtonMiddleText = Strings.ContinueStop,
                ButtonMiddleResult = Strings.ContinueStop,
                ButtonLeftText = Strings.StopNow,
                ButtonLeftResult = Strings.StopNow,
                MessageIcon = Function.Orchestration.MessageChannel.EIcon.Question,
                DefaultDialogResult = Strings.DontStop
            });
            msgBox.ShowDialog();

            // After ShowDialog returns, the chosen button's result is read from the static
            // MessageChannel and compared with the button texts.
            var pressedResult = Function.Orchestration.MessageChannel.PressedButtonResult;
            LoggingService.WriteToLog("Dialogresult " + pressedResult);

            // The default button keeps the run going and tells the caller to cancel its
            // navigation.
            if (pressedResult == Strings.DontStop)
            {
                return false;
            }
            else
            {
                // Both other buttons cancel, and only StopNow passes true. If all tasks already
                // finished, nothing is cancelled but true is still returned.
                if (!Controller.AllTaksFinished)
                {
                    Controller.CancelOperation(pressedResult == Strings.StopNow);
                    UserCancelOperation = true;
                    // Cancelling disables the button and shows the pending headline; the finish
                    // handler later reads UserCancelOperation.
                    CancelButton.IsEnabled = false;
                    _card.Headline = Strings.CancellationPending;
                }
            }
        }

        return true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => Stop();

    private void SaveReport()
    {
        // A known path, whether named by the engine or from an earlier save, skips saving, so
        // repeated calls are harmless.
        if (!string.IsNullOrEmpty(_reportPath))
        {
            return;
        }

        LoggingService.WriteToLog("SaveReport start");
        using (new WaitCursor())
        {
            try
            {
                // The save runs on a pool thread while the UI thread waits for its result under
                // the wait cursor.
                _reportPath = Task.Run(() => Controller.SaveReport(string.Empty)).GetAwaiter().GetResult();
                _log.AddRow(Strings.ReportWasSaved);
            }
            catch (Exception exc)
            {
                CommonUtilities.LogException(exc);
                _log.AddRow(Strings.ReportCouldnotBeSaved);
                // A failed save counts as an error for the headline and the support code.
                _errors++;
            }
        }

        LoggingService.WriteToLog("SaveReport end");
    }

    private void SaveLogs()
    {
        new SaveLogsDialog { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void ShowReport()
    {
        // Saves first when needed and returns silently when no report file exists afterwards.
        SaveReport();
        if (string.IsNullOrEmpty(_reportPath) || !File.Exists(_reportPath))
        {
            return;
        }

        _card.MetaText = string.Format(Strings.Op_ReportSavedAt, _reportPath);
        var base_path = Path.GetDirectoryName(AppContext.BaseDirectory) ?? ".";
        ReportWindow reportWindow = new(_reportPath, Path.Combine(base_path)) { Owner = Window.GetWindow(this) };
        reportWindow.ShowDialog();
    }

    /// <summary>
    /// The text reflects the current LogCard visibility, and _logAction always points to the latest
    /// instance.
    /// </summary>
    private StatusCardActionViewModel NewLogAction() => _logAction = new StatusCardActionViewModel
    {
        Text = LogCard.Visibility == Visibility.Visible ? Strings.Op_HideLog : Strings.Op_ShowLog,
        Command = new RelayCommand(ToggleLog)
    };

    private void ToggleLog()
    {
        LogCard.Visibility = LogCard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        // A fresh instance: the card does not pick up changes of a bound action's Text.
        var old = _logAction;
        var alternatives = new List<StatusCardActionViewModel>();
        // The stored log action is found by reference and replaced, while every other action keeps
        // its position.
        alternatives.AddRange(_card.Alternatives.Select(action => ReferenceEquals(action, old) ? NewLogAction() : action));
        _card.Alternatives = alternatives;
    }

    private void ShowLogButton_Click(object sender, RoutedEventArgs e)
    {
        // Only one log window exists; later clicks restore and activate it.
        if (_logWindow is not null)
        {
            if (_logWindow.WindowState == WindowState.Minimized)
            {
                _logWindow.WindowState = WindowState.Normal;
            }

            _logWindow.Activate();
            return;
        }

        var owner = Window.GetWindow(this);
        // Without an owner window no log window is opened.
        if (owner is null)
        {
            return;
        }

        _logWindow = new OperationLogWindow(owner, _log.LogMessages, _problemsOnly);
        // Clearing the field on close lets the next click create a new window.
        _logWindow.Closed += (_, _) => _logWindow = null;
        _logWindow.Show();
    }

    private void ReportButton_Click(object sender, RoutedEventArgs e) => ShowReport();

    private void CloseButton_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
}
