/*
 * Runs a queue of erase tasks on a background task and turns every command callback into a
 * progress message for subscribers, an XML report, an optional rotating erase log and, for disk
 * and partition targets, an erasure record. Start hands the tasks to StartProcessing, which resets
 * the shared run state, builds the report, record start data and log, then awaits DoWork. DoWork
 * dequeues the tasks, and ProcessTask attaches this controller's handlers to each command's static
 * events only for the length of its call. Every callback funnels through ReportProgress into
 * ProcessProgressChanged, which builds an EngineProgress, counts failed items and raises
 * EngineProgressMessage. When the work ends or is cancelled, OnWorkCompleted sends one finish
 * message with the saved report, record and log paths, raises EngineFinished and closes the log;
 * most run state sits in static fields behind the single instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Orchestration.Commands;
using MelsaRa.SafeErase.Function.Orchestration.Models;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.Lib.Base.Logging;
using DriveInfo = System.IO.DriveInfo;

namespace MelsaRa.SafeErase.Function.Orchestration {
    /// <summary>
    /// Controller-Klasse für den Asynchronen Prozess
    /// </summary>
    public class Controller
    {
        // Serialized Culture of Main Thread
        static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;

        /// <summary>
        /// The single object behind the static API; Start, CancelOperation and the flag getters all
        /// go through it, while most of the run state itself lives in static fields.
        /// </summary>
        private static readonly Controller Instance = new Controller();

        /// <summary>
        /// Wraps one EngineProgress for the EngineProgressMessage and EngineFinished events; the
        /// primary-constructor parameter seeds Progress, and the finish paths wrap the same
        /// EngineProgress object once for each of the two events.
        /// </summary>
        public class EngineProgressEventArgs(EngineProgressEventArgs.EngineProgress progress) : EventArgs {
            public EngineProgress Progress { get; set; } = progress;

            /// <summary>
            /// Snapshot of one progress step as subscribers and the erase log receive it;
            /// ProcessProgressChanged creates a fresh one for each message, so any field not set
            /// for that message carries its constructor default.
            /// </summary>
            public class EngineProgress {
                /// <summary>
                /// String fields start empty rather than null, TaskCount at 1 and Result at true;
                /// because ProcessProgressChanged counts an error only when Result ends false, a
                /// progress object that no branch touches counts as a success. IsWarning,
                /// CountsAsFailedItem, ErrorCode, Task and the erase-log and erasure-record texts
                /// are not set here and keep their type defaults (false, 0, null).
                /// </summary>
                public EngineProgress() {
                    CurrentObject="";
                    CurrentStatus ="";
                    CurrentTaskName = "";
                    DataAmount ="";
                    DataGridLogMessage = "";
                    DataGridStatusMessage = "";
                    ItemCount = "";
                    Pass="";
                    TimeLeft="";
                    TaskCount = 1;
                    SavedReportPath = "";
                    SavedEraseLogPath = "";
                    // Default: kein konkreter Platten-Bezug
                    DiskId = Constants.DISKID_NOT_DEFINED;
                    // Default: neue Zeile
                    DataGridNextRowIsNewRow = true;
                    Result = true;
                    CurrentStatusParallelProcessing = "";
                }
                /// <summary>
                /// Aktuell betrachtetes Objekt
                /// </summary>
                public string CurrentObject { get; set; }

                /// <summary>
                /// Status des aktuell behandelten Objektes
                /// </summary>
                public string CurrentStatus { get; set; }

                /// <summary>
                /// Paralell verläuft dieser String etwas anderst
                /// </summary>
                public string CurrentStatusParallelProcessing { get; set; }

                /// <summary>
                /// Aktuell Treatierter Task
                /// </summary>
                public string CurrentTaskName { get; set; }

                /// <summary>
                /// Datenmenge, die aktuell bearbeitet wurde
                /// </summary>
                public string DataAmount { get; set; }

                /// <summary>
                /// Flag, ob bei der UpdateRoutine wirklich ein neuer DataGridRow zu erstellen ist, oder der alte modifiziert wird
                /// </summary>
                public bool DataGridNextRowIsNewRow { get; set; }

                /// <summary>
                /// Die Nachricht, die im DataGridView-Log angezeigt wird
                /// </summary>
                public string DataGridLogMessage { get; set; }

                /// <summary>
                /// Status im linken Fenster (aber eigentlich  auch Anzahl)
                /// </summary>
                public string DataGridStatusMessage { get; set; }

                /// <summary>
                /// Anzahl der vorgefundenen Fehler
                /// </summary>
                public int ErrorCount { get; set; }

                /// <summary>
                /// Anzahl der behandelbaren Tasks
                /// </summary>
                public int TaskCount { get; set; }

                /// <summary>
                /// Anzahl der von diesem Objekt enthaltbaren FileSystemObjekten
                /// </summary>
                public string ItemCount { get; set; }

                /// <summary>
                /// Löschdurchgang, in dem man sich aktuell befindet
                /// </summary>
                public string Pass { get; set; }

                /// <summary>
                /// Prozessverlauf in Prozent
                /// </summary>
                public int ProgressInPercent { get; set; }

                /// <summary>
                /// Ergebnis der aktuell durchgeführten Objektbehandlung
                /// </summary>
                public bool Result { get; set; }


                /// <summary>
                /// Task, der gerade in Arbeit ist
                /// </summary>
                public BaseTask Task { get; set; }

                /// <summary>
                /// Information, ob der aktuell behandelte Task abgeschlossen wurde
                /// </summary>
                public bool TaskExecutionFinished { get; set; }


                /// <summary>
                /// Restzeit für diesen Task
                /// </summary>
                public string TimeLeft { get; set; }


                /// <summary>
                /// Path to an automatically-saved XML report (empty if AutoSave disabled or save failed).
                /// Populated by SendEngineFinishedSuccessfully / SendEngineCanceled.
                /// </summary>
                public string SavedReportPath { get; set; }

                /// <summary>
                /// Full path of the produced rotating erase log; empty when "complete log" is off
                /// or the sink could not be created.
                /// </summary>
                public string SavedEraseLogPath { get; set; }

                /// <summary>
                /// Platten-Nummer des Datenträgers, auf dem der aktuell bearbeitete Task operiert.
                /// Default: DISKID_NOT_DEFINED.
                /// </summary>
                public int DiskId { get; set; }

                /// <summary>A problem that does not fail the item (from the command's IsWarning).</summary>
                public bool IsWarning { get; set; }

                /// <summary>A failed result that adds to the run's error count.</summary>
                public bool CountsAsFailedItem { get; set; }

                /// <summary>The Win32 error the command reported for the failed item; 0 when none.</summary>
                public uint ErrorCode { get; set; }

                /// <summary>Why the complete erase log could not be written (where it was to go); empty otherwise.</summary>
                public string EraseLogError { get; set; }

                /// <summary>Where the run's erasure record was kept; empty when none was written.</summary>
                public string SavedErasureRecordPath { get; set; }

                /// <summary>A note on the erasure record (its signing or timestamp).</summary>
                public string ErasureRecordNote { get; set; }

                /// <summary>Why the erasure record could not be written.</summary>
                public string ErasureRecordError { get; set; }
            }
        }

        /// <summary>
        /// Failed-item log messages of the current run, filled in ProcessProgressChanged;
        /// StartProcessing swaps in a new collection for each run instead of clearing it, so a
        /// reference taken earlier keeps the old run's messages.
        /// </summary>
        public static Collection<string> ErrorMessages = [];

        /// <summary>
        /// Static view of the instance flag: false from the moment DoWork begins until one of the
        /// two finish messages sets it back to true.
        /// </summary>
        public static bool AllTaksFinished { get { return Instance.AllTasksFinished; } }

        /// <summary>
        /// True, wenn gerade ein Lösch-/Shred-Task-Lauf aktiv ist.
        /// </summary>
        public static bool IsBusy {
            // Busy only while the task started by the latest run exists and has not completed;
            // before the first run the task is null, so the controller reads as idle, and a
            // faulted or cancelled task also counts as completed.
            get {
                return (Instance._processingTask != null) && (!Instance._processingTask.IsCompleted);
            }
        }

        /// <summary>
        /// Private, so Instance stays the only object; the handlers that ProcessTask attaches to
        /// the command events belong to it.
        /// </summary>
        private Controller() {}

        /// <summary>
        /// Starts true, so a controller that has never run reports itself finished.
        /// </summary>
        public bool AllTasksFinished = true;
        /// <summary>
        /// Filled from the caller's tasks at the start of each run and drained front to back by
        /// DoWork; tasks still queued when a stop is requested are never dequeued.
        /// </summary>
        private static Queue<BaseTask> _tasksToDo;

        /// <summary>
        /// Settings of the current run, copied in StartProcessing and read later by the worker and
        /// the finish paths.
        /// </summary>
        private static bool _autoSaveReportAfterExecution;
        /// <summary>
        /// The method handed to every command and named in the WorkStarted log line.
        /// </summary>
        private static EraseMethod _engineMethod;

        /// <summary>
        /// Win32 call used to keep the system awake: StartProcessing sets ES_SYSTEM_REQUIRED
        /// together with ES_CONTINUOUS, and each of the two finish messages calls it with
        /// ES_CONTINUOUS alone, which clears the continuous requirement again. Every call here is
        /// guarded by OperatingSystem.IsWindows.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState", ExactSpelling = true)]
        public static extern NativeTypes.EXECUTION_STATE SetThreadExecutionState(
            NativeTypes.EXECUTION_STATE esFlags);

        /// <summary>
        /// Failed items of the task being processed: reset at each new task, raised with
        /// Interlocked in the finally block of ProcessProgressChanged and copied into every
        /// progress message; volatile so each read sees the latest count across the threads that
        /// report progress.
        /// </summary>
        private static volatile int _errorCount;
        /// <summary>
        /// Passed to every command that takes it; an analysis run also gets no erasure record
        /// collector, so nothing is recorded for it.
        /// </summary>
        private static bool _onlyAnalyze; //dryRun
        /// <summary>
        /// Report of the current run; commands add rows through Task_InsertItemsIntoReport, and its
        /// status moves from Success to Warning on failures or to Aborted on a stop.
        /// </summary>
        private static XmlReport _report;
        // The run's erasure record: begun with its first disk or partition target (not for an analysis), completed when it ends.
        private static Guid? _erasureRecordId;
        /// <summary>
        /// Start data for the erasure record, built once per run and handed to BeginErasureRecord
        /// when the first disk or partition target is recorded; null for an analysis.
        /// </summary>
        private static ErasureRecordStart _erasureRecordStart;
        /// <summary>
        /// Collector for per-target outcomes; null for an analysis, which makes RecordTargets
        /// record nothing.
        /// </summary>
        private static ErasureRecordCollector _erasureRecord;
        /// <summary>The run's erasure record, which the commands tell what their callbacks report.</summary>
        internal static ErasureRecordCollector ErasureRecord => _erasureRecord;
        // The targets the record observes while their command runs, and the failures that name no disk of them.
        private static List<EraseTarget> _recordedTargets = [];
        /// <summary>
        /// Counts failed items whose disk matches no recorded target. It is never reset;
        /// RecordTargets only compares its value before and after one command, e.g. 5 before and 6
        /// after means that command had such a failure.
        /// </summary>
        private static int _unattributedErrorCount;
        // Per-run rotating erase log. Opened in StartProcessing and disposed when the run ends.
        private static EraseLogSink _eraseLog;
        /// <summary>
        /// Empty, or the folder in which the erase log could not be created; handed to subscribers
        /// as EraseLogError with the finish message.
        /// </summary>
        private static string _eraseLogError = string.Empty;
        /// <summary>
        /// Folder given by the caller; used for the auto-saved report and, when not empty, for the
        /// erase log.
        /// </summary>
        private static string _saveReportFolder;
        /// <summary>
        /// Cancelled by Cancel; its token is passed to Task.Run, to DoWork and on to the disk
        /// command.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Worker of the latest run; IsBusy reads its completion state.
        /// </summary>
        private Task _processingTask;
        /// <summary>
        /// Sets up one run and awaits it. The order matters: the stop flags are cleared and the
        /// report, record start data and log are created before DoWork starts, because the worker
        /// reads all of them, and after the await the finish path uses the same static state. Being
        /// async void, it returns to Start once the await has to wait, and an exception rethrown at
        /// the end surfaces on the caller's synchronization context rather than in Start.
        /// </summary>
        private async void StartProcessing(IEnumerable<BaseTask> tasksToDo, EraseMethod method, bool onlyAnalyze, bool autoSaveReportAfterExecution, string reportSaveFolder, bool isAutoClean) {
            Internals.Log?.Info("Controller.StartProcessing");
            Internals.Log?.Info($"Starting task processing: method={method}, analyzeOnly={onlyAnalyze}, autoSave={autoSaveReportAfterExecution}");

            // Prevent OS sleep during wipe operations
            if (OperatingSystem.IsWindows()) SetThreadExecutionState(
                NativeTypes.EXECUTION_STATE.ES_SYSTEM_REQUIRED |
                NativeTypes.EXECUTION_STATE.ES_CONTINUOUS);

            _autoSaveReportAfterExecution = autoSaveReportAfterExecution;
            _saveReportFolder = reportSaveFolder;
            _engineMethod = method;
            _onlyAnalyze = onlyAnalyze;
            // Copies the tasks into a new queue, so later changes to the caller's collection do
            // not affect this run.
            _tasksToDo = new Queue<BaseTask>(tasksToDo);
            ErrorMessages = [];

            // Flags left set by a previous stop would end DoWork's loop before its first task, so
            // both are cleared before the worker starts.
            MessageChannel.StopProcessingRequested = false;
            MessageChannel.ImmediateStopRequested = false;
            // The start time written here is replaced when DoWork reports WorkStarted, so the
            // report shows when the worker actually began.
            _report = new XmlReport {
                Username = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().Name : Environment.UserName,
                DeleteMethod = Constants.MethodTranslations[method],
                DeleteMethodBriefDescription = Constants.MethodBriefDescriptions[method],
                ProductName = Constants.ProductName,
                ProductVersion = Constants.AssemblyFileVersion,
                XmlReportTask = [],
                StartTime = DateTime.Now.ToString(),
                Status = XmlReportStatus.Success,
                ShowLocationAndSignature = SharedConfig.UserSettings.ShowLocationAndSignatureOnReports,
                IsAutoClean = isAutoClean,
                ComputerName = Environment.MachineName,
            };
            // Analysis runs carry a warning text in the report.
            if (onlyAnalyze) {
                _report.AnalyzeOnlyWarning = Strings.AnalyseOnlyWarning;
            }
            // An analysis run gets neither collector nor start data. Classification comes from the
            // first DiskEraseTask in the caller's order, or stays null when the run has none.
            _erasureRecord = onlyAnalyze ? null : new ErasureRecordCollector(method);
            _erasureRecordId = null;
            _erasureRecordStart = onlyAnalyze ? null : new ErasureRecordStart {
                Product = _report.ProductName,
                ProductVersion = _report.ProductVersion,
                Computer = _report.ComputerName,
                User = _report.Username,
                Method = _report.DeleteMethod,
                Classification = tasksToDo.OfType<DiskEraseTask>().FirstOrDefault()?.ErasureClassification,
                StartedUtc = DateTime.UtcNow,
            };

            // Open the per-run rotating erase log and write its header eagerly, so the
            // log carries the user and start time even if the run dies mid-flight.
            _eraseLogError = string.Empty;
            // A log is opened only with the complete-log setting on; otherwise _eraseLog stays
            // null, since both ends of the previous run set it back to null.
            if (SharedConfig.UserSettings.WriteCompleteLog) {
                // An empty or null caller folder falls back to the ReportsFolder setting.
                string eraseLogFolder = !string.IsNullOrEmpty(_saveReportFolder)
                    ? _saveReportFolder
                    : SharedConfig.UserSettings.ReportsFolder;
                // Seed the rotating log name with the run start time; files rotate at 200 MB.
                _eraseLog = EraseLogSink.TryCreate(eraseLogFolder,
                    DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"),
                    209715200L);
                // The size limit passed to TryCreate is 200 × 1024 × 1024 = 209,715,200 bytes; the
                // header is written only when TryCreate returned a sink.
                _eraseLog?.WriteHeader(_report);
                // A null sink leaves the folder path here, so the finish message can name where
                // the log was meant to go.
                _eraseLogError = _eraseLog == null ? eraseLogFolder : string.Empty;
            }

            ServiceInterface.WriteToLog($"Starting task processing");

            // A new token source per run, so the cancellation of an earlier run does not carry
            // over.
            _cancellationTokenSource = new CancellationTokenSource();
            // DoWork runs on a thread-pool thread; passing the token to Task.Run as well means a
            // token cancelled before the delegate starts ends the task as cancelled without
            // running it.
            _processingTask = Task.Run(() => DoWork(_cancellationTokenSource.Token), _cancellationTokenSource.Token);

            try {
                // Completes normally when the queue empties or a stop request ends the loop;
                // throws an OperationCanceledException when DoWork hits the cancelled token.
                await _processingTask;
                // Also reached after a stop that ended the loop without the token throwing;
                // OnWorkCompleted then still takes its cancel path because it checks
                // StopProcessingRequested as well.
                OnWorkCompleted(false);
                Internals.Log?.Info("Task processing completed successfully");
            }
            catch (OperationCanceledException) {
                OnWorkCompleted(true);
                Internals.Log?.Warning("Task processing was cancelled");
            }
            catch (Exception ex) {
                // The log gets its footer and is closed here too, since OnWorkCompleted is not
                // reached on this path.
                _eraseLog?.WriteFooter(_report);
                _eraseLog?.Dispose();
                _eraseLog = null;
                Internals.Log?.Error(ex, "Task processing failed with exception");
                throw;
            }
        }

        /// <summary>False, with nothing started, while another run is in progress.</summary>
        public static bool Start(Collection<BaseTask> tasksToDo, EraseMethod method, bool onlyAnalyze, bool autoSaveReportAfterExecution, string reportSaveFolder, bool isAutoClean) {
            // A run whose task has not completed blocks a new one; the caller learns this only
            // from the false result.
            if (IsBusy)
                return false;
            // Start returns as soon as StartProcessing reaches its await; progress and the final
            // outcome come only through the events.
            Instance.StartProcessing(tasksToDo, method, onlyAnalyze, autoSaveReportAfterExecution, reportSaveFolder, isAutoClean);
            return true;
        }

        /// <summary>
        /// Separate Arbeitsthread-Routine
        /// </summary>
        /// <param name="cancellationToken"></param>
        private void DoWork(CancellationToken cancellationToken) {
            Thread.CurrentThread.CurrentUICulture = SharedConfig.CurrentCulture; // Important in case of DataGridView get messed up because of different Culture
            // Set on the worker before any task runs; only the finish messages set it back to
            // true.
            AllTasksFinished = false;

            // WorkStarted resets the report's start time and writes the method line to the log.
            ReportProgress(0, new WorkProgress(WorkState.WorkStarted));
            // The loop ends when the queue is empty or a stop has been requested; a null queue
            // reads as empty because the lifted comparison with null is false.
            while ((_tasksToDo?.Count > 0) && (MessageChannel.StopProcessingRequested == false)) {
                // While a pause is requested, the worker polls every 500 ms without dequeuing; the
                // loop condition still checks the stop flag each round, but the token is not
                // checked.
                if (MessageChannel.CheckIfWaitForContinue())  {
                    Thread.Sleep(500);
                    continue;
                }
                else {
                    // The token is checked only between tasks here; of the commands that
                    // ProcessTask calls, only EraseDisk receives it.
                    cancellationToken.ThrowIfCancellationRequested();
                    BaseTask task = _tasksToDo.Dequeue();
                    // A failing task does not end the run: its exception is logged and turned into
                    // a failed item, and the loop goes on with the next task.
                    try {
                        ProcessTask(task, cancellationToken);
                    }
                    catch(Exception ex) {
                        Internals.Log?.Error(ex, "Error processing task in DoWork");
                        Helper.LogException(ex);
                        // The command that threw left this run's handlers on its events; the task
                        // finishes as failed.
                        DetachCommandHandlers();
                        // RecordTargets did not reach its own reset when the command threw, so the
                        // recorded targets are cleared here; otherwise failures of the next task
                        // could be matched to them.
                        _recordedTargets = [];
                        // Told as a failed item, so the run and its report count the error.
                        ReportProgress(0, new ExecutionEventArgs(task) {
                            Result = false, ExecutionFinished = true, ObjectName = task.Name, ErrMsg = ex.Message,
                            DatagridViewLogRowMessage = task.Name + " " + Strings.EraseRequestFailed
                        });
                        // The ExecutionEventArgs above has an ErrMsg, so its Result of false
                        // raises _errorCount; Math.Max still keeps the task summary at one error
                        // at least, e.g. 0 becomes 1, so the task reads as finished with errors.
                        ReportProgress(100, new WorkProgress(task, WorkState.TaskFinished, Math.Max(_errorCount, 1)));
                    }
                }
            }
        }

        /// <summary>
        /// Removes every handler that ProcessTask may attach. Removing a delegate that is not in an
        /// event's invocation list has no effect, so all pairs can be removed whichever command
        /// threw.
        /// </summary>
        private void DetachCommandHandlers() {
            FileFoldersWiping.FileFoldersWipingChangedState -= Task_ReportProgress;
            FileFoldersWiping.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
            SecureMove.SecureMoveChangedState -= Task_ReportProgress;
            SecureMove.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
            DeleteTrash.DeleteTrashChangedState -= Task_ReportProgress;
            DeleteTrash.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
            FreeSpaceWiping.FreeSpaceWipingChangedState -= Task_ReportProgress;
            FreeSpaceWiping.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
            EraseDisk.DiskEraseChangedState -= Task_ReportProgress;
            EraseDisk.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
            SqLiteDBDelete.ChangedState -= Task_ReportProgress;
            SqLiteDBDelete.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
        }

        /// <summary>
        /// Runs one task: resets its error count, opens its report section, resolves targets, then
        /// calls each matching command in a fixed order (SQLite changes, the path engine, recycler,
        /// free space, disk). The blocks are independent checks, so one task may run several
        /// commands. Each command's events are attached just before its call and removed right
        /// after, so no handler is attached twice and the next task's events are not delivered
        /// twice; if a command throws, DoWork removes them instead.
        /// </summary>
        private void ProcessTask(BaseTask task, CancellationToken cancellationToken = default) {
            Internals.Log?.Info($"Processing task: {task.GetType().Name}");
            // Reset per task, so the TaskFinished message carries only this task's failures, e.g.
            // two failed files in the previous task do not count here.
            _errorCount = 0;
            _report?.InsertNewReportTask(task);

            // NewTask writes the task name line; CalculatingObjects follows while the targets are
            // resolved.
            ReportProgress(0,new WorkProgress(task, WorkState.NewTask));
            ReportProgress(0, new WorkProgress(task, WorkState.CalculatingObjects));

            //Liste der zu löschenden Objekte im Task holen
            List<EraseTarget> resolvedTargets = task.ResolveEraseTargets();
            // Only folder, file and registry targets become the path list for the path engines;
            // disk and partition targets stay in resolvedTargets for RecordTargets.
            string[] eraseTargets = EraseTarget.CreateListForSafeEraseEngine(resolvedTargets, [typeof(FolderTarget), typeof(FileTarget), typeof(RegistryTarget)]);

            // SQLITE
            if (task.SqLiteModifikationObjects != null && task.SqLiteModifikationObjects.Count != 0) {
                // Runs whenever the task lists SQLite changes, whether or not it also has paths.
                SqLiteDBDelete.ChangedState += Task_ReportProgress;
                SqLiteDBDelete.InsertItemsIntoReport += Task_InsertItemsIntoReport;
                SqLiteDBDelete.DoProcessing(_onlyAnalyze, task);
                SqLiteDBDelete.ChangedState -= Task_ReportProgress;
                SqLiteDBDelete.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
            }

            //nun zu löschende Objekte behandeln, da eine Vorauswahl getroffen wurde
            if (eraseTargets.Length != 0) {
                // A secure move without TargetForFileMove attaches and removes the handlers but
                // runs nothing; SecureMove receives no analysis flag.
                if (task is SecureMoveTask) {
                    SecureMove.SecureMoveChangedState += Task_ReportProgress;
                    SecureMove.InsertItemsIntoReport += Task_InsertItemsIntoReport;
                    if (task.TargetForFileMove != null) {
                        SecureMove.StartProcessing(_engineMethod, eraseTargets, task.TargetForFileMove);
                    }
                    SecureMove.SecureMoveChangedState -= Task_ReportProgress;
                    SecureMove.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
                }
                else {
                    // Every other task with paths goes to FileFoldersWiping together with the
                    // analysis flag and the task itself.
                    FileFoldersWiping.FileFoldersWipingChangedState += Task_ReportProgress;
                    FileFoldersWiping.InsertItemsIntoReport += Task_InsertItemsIntoReport;
                    FileFoldersWiping.StartProcessing(_engineMethod, _onlyAnalyze, eraseTargets, task);
                    FileFoldersWiping.FileFoldersWipingChangedState -= Task_ReportProgress;
                    FileFoldersWiping.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
                }
            } else {
                // Sonderfall: bestimmte Tasks werden auch ohne Pfadliste behandelt
                if (task.Id == new Guid("{F2451503-CF67-401c-B6EB-1B933781939A}") || task.Id == new Guid("{452BA196-319E-4AE4-BB10-CB1118838062}")) {
                    // For these fixed task ids FileFoldersWiping runs even with an empty path
                    // list; any other task without paths skips the path engine entirely.
                    FileFoldersWiping.FileFoldersWipingChangedState += Task_ReportProgress;
                    FileFoldersWiping.InsertItemsIntoReport += Task_InsertItemsIntoReport;
                    FileFoldersWiping.StartProcessing(_engineMethod, _onlyAnalyze, eraseTargets, task);
                    FileFoldersWiping.FileFoldersWipingChangedState -= Task_ReportProgress;
                    FileFoldersWiping.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
                }
                else if (task.Id == new Guid("{de666b05-ed4b-4bea-a16a-50b3b6a3adc3}")) {
                    FileFoldersWiping.FileFoldersWipingChangedState += Task_ReportProgress;
                    FileFoldersWiping.InsertItemsIntoReport += Task_InsertItemsIntoReport;
                    FileFoldersWiping.StartProcessing(_engineMethod, _onlyAnalyze, eraseTargets, task);
                    FileFoldersWiping.FileFoldersWipingChangedState -= Task_ReportProgress;
                    FileFoldersWiping.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
                }
                else if (task.Id == new Guid("{512FFC26-3417-496a-9D04-9E7BCD20DE09}")) {
                    FileFoldersWiping.FileFoldersWipingChangedState += Task_ReportProgress;
                    FileFoldersWiping.InsertItemsIntoReport += Task_InsertItemsIntoReport;
                    FileFoldersWiping.StartProcessing(_engineMethod, _onlyAnalyze, eraseTargets, task);
                    FileFoldersWiping.FileFoldersWipingChangedState -= Task_ReportProgress;
                    FileFoldersWiping.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
                }
                else if (task.Id == new Guid("{CE1A1A48-1109-4852-9B63-D1BE6AE07DF9}")) {
                    FileFoldersWiping.FileFoldersWipingChangedState += Task_ReportProgress;
                    FileFoldersWiping.InsertItemsIntoReport += Task_InsertItemsIntoReport;
                    FileFoldersWiping.StartProcessing(_engineMethod, _onlyAnalyze, eraseTargets, task);
                    FileFoldersWiping.FileFoldersWipingChangedState -= Task_ReportProgress;
                    FileFoldersWiping.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
                }
            }

            // DELETE RECYCLER
            if (task is DeleteRecyclerTask)
            {
                // The recycler command takes no targets, only the method and the analysis flag.
                DeleteTrash.DeleteTrashChangedState += Task_ReportProgress;
                DeleteTrash.InsertItemsIntoReport += Task_InsertItemsIntoReport;
                DeleteTrash.StartProcessing(_engineMethod, _onlyAnalyze);
                DeleteTrash.DeleteTrashChangedState -= Task_ReportProgress;
                DeleteTrash.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
            }
            // FREE SPACE
            if (task is FreeSpaceWipingTask)
            {
                ServiceInterface.WriteToLog($"Task is FreeSpaceWiping");
                FreeSpaceWiping.FreeSpaceWipingChangedState += Task_ReportProgress;
                FreeSpaceWiping.InsertItemsIntoReport += Task_InsertItemsIntoReport;
                // Free-space wiping goes through RecordTargets, so the task's disk and partition
                // targets are observed in the erasure record while it runs.
                RecordTargets(task, resolvedTargets, RecordTargetKind.FreeSpace, () => FreeSpaceWiping.StartProcessing(task, _engineMethod, _onlyAnalyze));
                FreeSpaceWiping.FreeSpaceWipingChangedState -= Task_ReportProgress;
                FreeSpaceWiping.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
            }

            // ERASE DISK
            if (task is DiskEraseTask)
            {
                EraseDisk.DiskEraseChangedState += Task_ReportProgress;
                EraseDisk.InsertItemsIntoReport += Task_InsertItemsIntoReport;
                // Disk erasure also goes through RecordTargets, and it is the one command here
                // given the cancellation token.
                RecordTargets(task, resolvedTargets, RecordTargetKind.Disk, () => EraseDisk.StartProcessing(task, _engineMethod, _onlyAnalyze, cancellationToken));
                EraseDisk.DiskEraseChangedState -= Task_ReportProgress;
                EraseDisk.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
            }

            // Sent after all commands; a stop request makes it report aborted, otherwise this
            // task's error count decides between success and errors.
            ReportProgress(100, new WorkProgress(task, WorkState.TaskFinished, _errorCount));
        }

        /// <summary>
        /// Runs a disk or free-space command with the erasure record observing its disk and
        /// partition targets: finished without an error, or stopped.
        /// </summary>
        private static void RecordTargets(BaseTask task, List<EraseTarget> targets, RecordTargetKind kind, Action run) {
            // Analysis runs have no collector, so the list stays empty and nothing is begun;
            // otherwise only disk and partition targets are kept. The record is begun at most once
            // per run through the ??= on its id, and the task name is set only when an id exists;
            // if BeginErasureRecord returns null, the next recorded command tries again.
            var recorded = _erasureRecord == null ? [] : targets.Where(t => t is DiskTarget or PartitionTarget).ToList();
            // A run that records nothing writes no record, so the record is begun with its first target.
            if (recorded.Count > 0 && (_erasureRecordId ??= ServiceInterface.BeginErasureRecord(_erasureRecordStart)) != null) ServiceInterface.SetErasureRecordTask(task.Name);
            // With no free-space option on, the command passes every region over.
            if (kind == RecordTargetKind.FreeSpace && !(FreeSpaceWipingTask.Parameter.EraseClusterTips || FreeSpaceWipingTask.Parameter.EraseFreeSpace || FreeSpaceWipingTask.Parameter.EraseMFTRecords)) {
                // Each target is marked skipped with the WillBeIgnoredOnClean text and the command
                // still runs, but no target is begun, so neither an error nor a completion is
                // recorded for it.
                recorded.ForEach(t => _erasureRecord.Skip(t, kind, Strings.WillBeIgnoredOnClean));
                run();
                return;
            }
            // Targets are begun before the command runs, so failures reported during it can be
            // matched to them.
            recorded.ForEach(t => _erasureRecord.BeginTarget(t, kind, _engineMethod));
            // Snapshot of unattributed failures: a rise during the command means at least one
            // failure could not be tied to a recorded disk.
            int errorsBefore = _unattributedErrorCount;
            // Exposed to RecordError only while this command runs, so failures of other commands
            // are not matched to these targets.
            _recordedTargets = recorded;
            run();
            _recordedTargets = [];
            // A failure reported on a target's disk fails that target alone (ReportError); one that
            // names no recorded disk leaves every target unfinished.
            foreach (var target in recorded) {
                // With 4 unattributed failures before the command and 4 after and no stop, every
                // target is passed to Complete; with 5 after, or with a stop, each is passed to
                // End along with the stop flag.
                if (_unattributedErrorCount == errorsBefore && !MessageChannel.StopProcessingRequested) _erasureRecord.Complete(target);
                else _erasureRecord.End(target, MessageChannel.StopProcessingRequested);
            }
        }

        /// <summary>Notes a failed item on the recorded targets of its disk.</summary>
        private static void RecordError(EngineProgressEventArgs.EngineProgress progress) {
            // Matches by disk number across both target kinds, e.g. DiskId 2 matches a DiskTarget
            // on disk 2 and a PartitionTarget on disk 2 but not one on disk 1; the null from a
            // failed cast never equals the id.
            var onDisk = _recordedTargets.Where(t => (t as DiskTarget)?.DiskId == progress.DiskId || (t as PartitionTarget)?.DiskId == progress.DiskId).ToList();
            // A negative disk number, or no recorded target on that disk (which covers every
            // failure outside RecordTargets), counts as unattributed.
            if (progress.DiskId < 0 || onDisk.Count == 0) Interlocked.Increment(ref _unattributedErrorCount);
            else onDisk.ForEach(t => _erasureRecord?.ReportError(t, progress.DataGridLogMessage, progress.ErrorCode));
        }

        /// <summary>Completes the run's erasure record and tells the finished message where it went.</summary>
        private static void CompleteErasureRecord(EngineProgressEventArgs.EngineProgress e) {
            // Nothing to complete when no record was begun, e.g. for an analysis or a run with
            // only file targets.
            if (_erasureRecordId is not { } recordId) return;
            // Cleared before completing, so a second finish call cannot complete the same record
            // twice.
            _erasureRecordId = null;
            // The record end carries the report status as text; SendEngineCanceled sets Aborted
            // before calling this, so a stopped run ends its record as Aborted.
            ErasureRecordResult result = ServiceInterface.CompleteErasureRecord(recordId, new ErasureRecordEnd {
                EndedUtc = DateTime.UtcNow,
                Status = _report?.Status.ToString(),
                Targets = _erasureRecord?.BuildTargets() ?? [],
            });
            // A null result leaves path and note empty and gives the generic error text; otherwise
            // the result's own error is used, or empty when it has none.
            e.SavedErasureRecordPath = result?.Path ?? string.Empty;
            e.ErasureRecordNote = result?.Note ?? string.Empty;
            e.ErasureRecordError = result == null ? Strings.ErrorOccured : result.Error ?? string.Empty;
        }

        /// <summary>
        /// Command progress enters here with the ExecutionEventArgs itself as state, so
        /// ProcessProgressChanged takes its command branch.
        /// </summary>
        private void Task_ReportProgress(object sender, ExecutionEventArgs e) {
            ReportProgress(e.ProgressInPercent, e);
        }

        /// <summary>
        /// Gruppiert die Löschziele nach ihrem physischen Datenträger (Platte). Nur Platten-
        /// und Partitionsziele werden zugeordnet; Ziele ohne Platten-Zuordnung werden übergangen.
        /// </summary>
        /// <param name="targetsToGroup">Löschziele (Folder/File/Reg/Partition/Disk …)</param>
        /// <returns>Mapping Platten-Nummer → Liste der EraseTargets auf dieser Platte.</returns>
        public static Dictionary<int, List<EraseTarget>> GroupEraseTargetsByDisk(IEnumerable<EraseTarget> targetsToGroup) {
            // Example: a DiskTarget on disk 0, a PartitionTarget on disk 0, a PartitionTarget on
            // disk 1 and a FileTarget give {0: [disk, partition], 1: [partition]}, and the file
            // target is dropped; within each list the targets keep their input order.
            Dictionary<int, List<EraseTarget>> groups = [];
            foreach (EraseTarget et in targetsToGroup) {
                int diskKey = et switch {
                    DiskTarget disk => disk.DiskId,
                    PartitionTarget part => part.DiskId,
                    _ => -1
                };
                if (diskKey < 0) {
                    // Einheit zu keiner Platte zuordenbar (z.B. Registry-Löschziel, Partition
                    // ohne aufgelöste Platten-Zuordnung) — wird von diesem Aufrufer nicht behandelt.
                    continue;
                }
                // The first target of a disk creates its list; later ones on the same disk are
                // appended to it.
                if (!(groups.TryGetValue(diskKey, out List<EraseTarget> list)))
                {
                    list = [];
                    groups.Add(diskKey, list);
                }
                list.Add(et);
            }
            return groups;
        }

        /// <summary>
        /// Rows go straight into the current report; with no report they are dropped.
        /// </summary>
        private static void Task_InsertItemsIntoReport(object sender, InsertItemsIntoReportEventArgs e) {
            _report?.InsertNewReportTaskObject(e.ObjectName, e.Size, e.DateTime, e.Result, e.IsSubTask, e.DiskId);
        }

        /// <summary>
        /// Static event raised with a null sender; handlers run synchronously on the thread that
        /// reported the progress.
        /// </summary>
        public static event EngineProgressMessage EngineProgressMessage;
        /// <summary>
        /// Every message sent to subscribers, including task summaries and finish messages, goes to
        /// the erase log first when one is open.
        /// </summary>
        private static void InvokeEngineProgressMessage(EngineProgressEventArgs.EngineProgress e) {
            // Jede UI-Meldung zusätzlich ins Lösch-Log schreiben (falls aktiv).
            _eraseLog?.Write(e);
            EngineProgressMessage?.Invoke(null, new EngineProgressEventArgs(e));
        }

        public static event EngineFinished EngineFinished;
        /// <summary>
        /// Raised once by each finish path, after that path's last progress message.
        /// </summary>
        private static void SendEngineFinished(EngineProgressEventArgs.EngineProgress e) {
            EngineFinished?.Invoke(null, new EngineProgressEventArgs(e));
        }

        /// <summary>
        /// Synchronous: the message is built and delivered on the calling thread, whether that is
        /// the worker or a command callback.
        /// </summary>
        private void ReportProgress(int percentProgress, object userState) {
            ProcessProgressChanged(percentProgress, userState);
        }

        /// <summary>
        /// Builds one EngineProgress from either an ExecutionEventArgs sent by a command or a
        /// WorkProgress sent by the controller, then counts a failed item and sends the message in
        /// the finally block. Because counting and sending sit in finally, they also happen for the
        /// early return of the command branch.
        /// </summary>
        private void ProcessProgressChanged(int progressPercentage, object userState) {
            // Keeps localized text built here in the configured culture on whichever thread
            // reports.
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture) {
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }
            var progress = new EngineProgressEventArgs.EngineProgress();
            try {
                // Only 1 to 100 is copied; 0 and out-of-range values such as 150 or -1 leave the
                // default 0.
                if (progressPercentage > 0 && progressPercentage < 101)
                    progress.ProgressInPercent = progressPercentage;
                // The count before this message; if this message itself fails, the increment in
                // finally is not reflected in it.
                progress.ErrorCount = _errorCount;

                var execState = userState as ExecutionEventArgs;
                if (execState != null) {
                    if (execState.Task != null) {
                        // The task name gets the program name in front when there is one, e.g.
                        // program X and task Y give "X Y".
                        progress.CurrentTaskName = string.IsNullOrEmpty(execState.Task.ProgramName) ? execState.Task.Name : execState.Task.ProgramName + " " + execState.Task.Name;
                        progress.Task = execState.Task;
                        // TaskCount is the number of task sections in the report so far, not the
                        // length of the queue.
                        progress.TaskCount = _report?.XmlReportTask.Length ?? 0;
                    }
                    if (!string.IsNullOrEmpty(execState.NameOfFileSystemObject))
                        progress.ItemCount = execState.NameOfFileSystemObject + ":";
                    // While a cancellation is pending, both status texts show that instead of the
                    // command's status.
                    progress.CurrentStatus = (_cancellationTokenSource?.IsCancellationRequested ?? false)
                        ? Strings.CancellationPending : execState.Status;
                    progress.CurrentStatusParallelProcessing = (_cancellationTokenSource?.IsCancellationRequested ?? false)
                        ? Strings.CancellationPending
                        : progress.CurrentTaskName;
                    progress.CurrentObject = execState.ObjectName;
                    progress.ItemCount = execState.Itemcount;
                    progress.Pass = execState.Pass;
                    progress.TimeLeft = execState.RemainingTime;
                    progress.DataAmount = Helper.GetReadableFileSize(execState.TotalBytesToDo);
                    progress.DiskId = execState.DiskId;
                    progress.DataGridStatusMessage = progress.ItemCount;
                    progress.IsWarning = execState.IsWarning;
                    progress.ErrorCode = execState.ErrorCode;
                    // Reine Fortschritts-Aktualisierungen (ohne Fehler, Log-Nachricht oder Status)
                    // erzeugen keine neue Zeile.
                    if (!string.IsNullOrEmpty(execState.ErrMsg)) {
                        // A message with an error text takes the log row, result and new-row flag
                        // from the command, but leaves TaskExecutionFinished at false.
                        progress.DataGridLogMessage = execState.DatagridViewLogRowMessage;
                        progress.Result = execState.Result;
                        progress.DataGridNextRowIsNewRow = execState.ExecutionFinished;
                    } else if (!string.IsNullOrEmpty(execState.DatagridViewLogRowMessage)) {
                        if (!string.IsNullOrEmpty(execState.DatagridViewLogRowMessage))
                            progress.DataGridLogMessage = execState.DatagridViewLogRowMessage;
                        // A log row without an error text; the command decides result, new row and
                        // whether its execution finished.
                        progress.Result = execState.Result;
                        progress.DataGridNextRowIsNewRow = execState.ExecutionFinished;
                        progress.TaskExecutionFinished = execState.ExecutionFinished;
                    } else if (!string.IsNullOrEmpty(execState.Status)) {
                        if (!string.IsNullOrEmpty(execState.DatagridViewLogRowMessage))
                            progress.DataGridLogMessage = execState.DatagridViewLogRowMessage;
                        progress.Result = execState.Result;
                        progress.DataGridNextRowIsNewRow = execState.ExecutionFinished;
                        progress.TaskExecutionFinished = execState.ExecutionFinished;
                    } else {
                        // A pure progress update: the last row is changed rather than a new one
                        // added, and Result keeps its default true, so it never counts as a failed
                        // item.
                        progress.DataGridNextRowIsNewRow = false;
                        progress.TaskExecutionFinished = execState.ExecutionFinished;
                    }
                    // The command's own Result decides here, together with any non-null log text:
                    // the report drops to Warning and the text is kept in ErrorMessages.
                    if (!execState.Result && (execState.DatagridViewLogRowMessage != null) && (_report != null)) {
                        _report.Status = XmlReportStatus.Warning;
                        ErrorMessages.Add(execState.DatagridViewLogRowMessage);
                    }
                    // Unterdrückte Meldungen erscheinen nicht im Log.
                    if (execState.SuppressFromLog)
                        progress.DataGridLogMessage = null;
                    // Returns from the command branch; the finally block still counts and sends
                    // this message. A suppressed message loses its log text only after the report
                    // and ErrorMessages have seen it, and a false Result still counts.
                    return;
                }
                // Every other state comes from the controller itself as a WorkProgress.
                var state = (WorkProgress)userState;
                if (state.Task != null) {
                    progress.CurrentTaskName = string.IsNullOrEmpty(state.Task.ProgramName) ? state.Task.Name : state.Task.ProgramName + " " + state.Task.Name;
                    progress.Task = state.Task;
                    progress.TaskCount = _report?.XmlReportTask.Length ?? 0;
                    progress.CurrentStatusParallelProcessing = progress.CurrentTaskName;
                }
                // States not handled below send only the task fields set above.
                switch (state.ProgressState) {
                    case WorkState.CalculatingObjects:
                        progress.CurrentStatus = Strings.CalculatingObjectCount;
                        if (!string.IsNullOrEmpty(progress.ItemCount))
                            progress.ItemCount = Strings.ItemCountIsBeingCalculating;
                        break;
                    case WorkState.CancellationPending:
                        progress.CurrentStatusParallelProcessing = Strings.CancellationPending;
                        progress.CurrentStatus = Strings.CancellationPending;
                        break;
                    case WorkState.WorkStarted:
                        progress.CurrentStatus = Strings.Start;
                        if (_report != null) _report.StartTime=DateTime.Now.ToString(); //reset to real starttime
                        progress.DataGridLogMessage = string.Format(Strings.StartingWorkWithMethod, new Constants.TMethod(_engineMethod).ToString());
                        progress.TaskExecutionFinished = true;
                        progress.Result = true;
                        break;
                    case WorkState.NewTask:
                        // NewTask starts a new log row with TaskExecutionFinished set and Result
                        // true, and shows the task name in the status column.
                        progress.ItemCount = string.Empty;
                        progress.CurrentStatus = state?.Task?.Name;
                        progress.DataGridLogMessage = $"{Strings.StartingNewTask}: {progress.CurrentTaskName}";
                        progress.DataGridStatusMessage = progress.CurrentTaskName;
                        progress.TaskExecutionFinished = true;
                        progress.Result = true;
                        break;
                    // The time-calculation states only set texts; Result true keeps them from
                    // counting as errors.
                    case WorkState.CalculatingTimeStarted:
                        progress.Result = true;
                        progress.CurrentStatus = $"{Strings.CalculatingRemainingTime}";
                        progress.TimeLeft = $"{Strings.CalculatingRemainingTime}";
                        break;
                    case WorkState.CalculatingTime:
                        progress.Result = true;
                        progress.CurrentStatus = Strings.CalculatingRemainingTime + execState?.Itemcount;
                        progress.TimeLeft = $"{Strings.CalculatingRemainingTime}";
                        break;
                    case WorkState.CalculatingTimeFinished:
                        progress.Result = true;
                        break;
                    case WorkState.TaskFinished:
                        // A stop overrides the error count: the task is told as aborted whatever
                        // its failures.
                        if (MessageChannel.StopProcessingRequested) {
                            progress.Result = false;
                            progress.CurrentStatus = Strings.TasksWereAborted;
                            progress.CurrentStatusParallelProcessing = Strings.TasksWereAborted;
                        }
                        else {
                            // Fehler dieses Tasks stehen in state.ErrorCountWhenFinished.
                            if (state.ErrorCountWhenFinished > 0) {
                                // Example: ErrorCountWhenFinished 3 gives the with-errors text
                                // filled with the task name and 3.
                                progress.Result = false;
                                progress.CurrentStatus = string.Format(Strings.TaskFinishedWithErrors, state?.Task?.Name, state?.ErrorCountWhenFinished);
                                progress.CurrentStatusParallelProcessing = progress.CurrentStatus;
                            }
                            else {
                                progress.Result = true;
                                progress.CurrentStatus = string.Format(Strings.TaskFinishedSuccessfully, state?.Task?.Name);
                                progress.CurrentStatusParallelProcessing = progress.CurrentStatus;
                            }
                        }
                        // The summary text also becomes the task's log row.
                        progress.DataGridLogMessage = progress.CurrentStatus;
                        progress.TaskExecutionFinished = true;
                        break;
                    case WorkState.ObjectsAreMissing:
                        // Only with a report does this state fail: it adds a missing-objects row
                        // and sets Warning, and its false Result then counts one failed item in
                        // finally.
                        if (_report != null) {
                            _report.Status = XmlReportStatus.Warning;
                            progress.DataGridLogMessage = Strings.SelectedObjectsMissing;
                            progress.Result = false;
                            _report.InsertNewReportTaskObject(Strings.SelectedObjectsMissing, string.Empty, false);
                        }
                        break;
                }
            }
            finally {
                // Task summaries are sent without counting: a TaskFinished with errors carries
                // Result false, and counting it would add its failures a second time.
                if (userState is WorkProgress wp && wp.ProgressState == WorkState.TaskFinished) {
                    InvokeEngineProgressMessage(progress);
                }
                else {
                    // Every other message with Result false is one failed item: counted, marked
                    // for subscribers and matched to a recorded disk.
                    if (progress.Result == false) {
                        Interlocked.Increment(ref _errorCount);
                        progress.CountsAsFailedItem = true;
                        RecordError(progress);
                    }
                    InvokeEngineProgressMessage(progress);
                }
            }
        }

        /// <summary>
        /// Raises the stop flags before cancelling the token, so DoWork's loop ends at its next
        /// check even where no token check throws.
        /// </summary>
        private void Cancel(bool immediateStopAllTasks) {
            // A repeated call still updates ImmediateStopRequested before returning, e.g.
            // Cancel(false) then Cancel(true) leaves it true.
            MessageChannel.ImmediateStopRequested = immediateStopAllTasks;
            MessageChannel.StopProcessingRequested = true;
            if (_cancellationTokenSource != null) {
                // Cancelling the token once is enough; a second call returns right after setting
                // the flags.
                if (_cancellationTokenSource.IsCancellationRequested)
                    return;
                _cancellationTokenSource.Cancel();
            } else {
                // Kein laufender Vorgang: Abbruch direkt melden.
                SendEngineCanceled();
            }
        }

        /// <summary>
        /// Entry point for stopping; immediateStopAllTasks only sets
        /// MessageChannel.ImmediateStopRequested here.
        /// </summary>
        public static void CancelOperation(bool immediateStopAllTasks) {
            Instance.Cancel(immediateStopAllTasks);
        }

        /// <summary>
        /// Runs after the worker ends without an unexpected exception. Either path cleans temporary
        /// folders first, then sends its finish messages; the log is closed afterwards so those
        /// messages, the report path and the final status reach it.
        /// </summary>
        private void OnWorkCompleted(bool cancelled) {
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture) {
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }
            // A stop request that ended the loop without the token throwing still takes this path,
            // e.g. a stop the loop saw at its next check.
            if (cancelled || MessageChannel.StopProcessingRequested) {
                CleanTempFiles();
                SendEngineCanceled();
            }
            else {
                CleanTempFiles();
                SendEngineFinishedSuccessfully();
            }

            // Close the erase log last, after the report is written, so the footer can
            // reflect the final report state.
            _eraseLog?.WriteFooter(_report);
            _eraseLog?.Dispose();
            _eraseLog = null;
        }

        /// <summary>
        /// Looks at the top level of each drive's root for folders matching the fixed pattern and
        /// deletes them with their contents. A failure on one drive, such as a drive that is not
        /// ready, is logged and the next drive is still tried.
        /// </summary>
        private static void CleanTempFiles() {
            foreach (DriveInfo drive in DriveInfo.GetDrives()) {
                try {
                    string rootDir = drive.RootDirectory.ToString();
                    string[] tmpFolders = Directory.GetDirectories(rootDir, "OOSERUBBERC*", SearchOption.TopDirectoryOnly);
                    foreach (string folder in tmpFolders) {
                        Directory.Delete(folder, true);
                    }
                }
                catch(Exception ex) {
                    Helper.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Builds the final message of a finished run. Order: end time and status text, materialize
        /// deferred report rows, add up items and bytes, release the sleep block, save the report
        /// (which sends its own message), complete the erasure record, then send the final message
        /// and EngineFinished.
        /// </summary>
        private void SendEngineFinishedSuccessfully() {
            var e = new EngineProgressEventArgs.EngineProgress();
            AllTasksFinished = true;
            if(_report != null) _report.EndTime = DateTime.Now.ToString();
            // The status text shows the report's translated status, e.g. Warning after any failed
            // item.
            if(_report?.Status is { } ) {
                e.CurrentStatus = $"{Strings.AllTasksCompleted} ({XmlReport.ReportStatusTranslations[_report.Status]})";
            }
            // Anzahl aller gelöschten Objekte und erledigten Tasks berechnen
            int itemCount = 0;
            long dataAmount = 0;

            // Deferred report rows: materialize the per-task object lists before summing so the
            // end-of-run totals include them.
            _report?.MaterializeReportObjects();

            // Example: tasks with 3 and 2 deleted objects give ItemCount 5; an object with an
            // empty size adds to the count but not to the bytes, and a task with no object array
            // adds nothing.
            if (_report?.XmlReportTask != null) {
                foreach (XmlReportTask xmlReportTask in _report.XmlReportTask) {
                    if (xmlReportTask.XmlReportDeletedObject == null) {
                        continue;
                    }
                    itemCount += xmlReportTask.XmlReportDeletedObject.Length;

                    foreach (XmlReportDeletedObject deletedObject in xmlReportTask.XmlReportDeletedObject) {
                        if (string.IsNullOrEmpty(deletedObject.ObjectSize)) {
                            continue;
                        }
                        dataAmount += Helper.ConvertToBytes(deletedObject.ObjectSize);
                    }
                }
            }

            e.ItemCount = itemCount.ToString();
            e.Pass = _report?.DeleteMethod;
            e.DataAmount = Helper.GetReadableFileSize(dataAmount);
            e.ProgressInPercent = 0;
            // Allow the OS to sleep again
            if (OperatingSystem.IsWindows()) SetThreadExecutionState(NativeTypes.EXECUTION_STATE.ES_CONTINUOUS);
            // SaveReport sends its own message with the save outcome first; the fields it set are
            // overwritten below for the final message, so the final message reports Result true.
            SaveReport(e);
            CompleteErasureRecord(e);
            e.DataGridLogMessage = $"{Strings.AllTasksCompleted}";
            e.Result = true;
            e.TaskExecutionFinished = true;
            // Pass the erase log path to the UI.
            e.SavedEraseLogPath = _eraseLog?.PrimaryPath ?? string.Empty;
            e.EraseLogError = _eraseLogError;
            InvokeEngineProgressMessage(e);
            SendEngineFinished(e);
        }

        /// <summary>
        /// Does nothing when auto-save is off, so no save message is sent. Otherwise the message
        /// starts as a success, is switched to the cannot-write text when saving throws, and is
        /// sent either way.
        /// </summary>
        private static void SaveReport(EngineProgressEventArgs.EngineProgress retVal) {
            if (_autoSaveReportAfterExecution == false) return;
            retVal.DataGridLogMessage = Strings.ReportWasAutomaticallySaved;
            retVal.TaskExecutionFinished = true;
            retVal.Result = true;
            try {
                // The report goes into the given folder under its dated name. SaveReport(string)
                // returns an empty string when there is no report or (Fortress mode) no reports
                // folder, and throws when the report can't be written.
                retVal.SavedReportPath = SaveReport(string.IsNullOrEmpty(_saveReportFolder) ? _saveReportFolder : XmlReport.CreateFullReportNameWithPath(_saveReportFolder));
            } catch(Exception ex) {
                // A failed save leaves SavedReportPath at its default empty value.
                retVal.Result =  false;
                retVal.DataGridLogMessage = Strings.ReportCannotWriteToGivenPath;
                retVal.TaskExecutionFinished = true;
                Helper.LogException(ex);
            }
            InvokeEngineProgressMessage(retVal);
        }

        /// <summary>
        /// Ends a stopped run, or, when Cancel finds no token source, a run that never began; then
        /// _report may be null and no record exists, and the null checks and the early return in
        /// CompleteErasureRecord leave those parts out.
        /// </summary>
        private void SendEngineCanceled() {
            var e = new EngineProgressEventArgs.EngineProgress();
            AllTasksFinished = true;
            if (_report != null) {
                _report.EndTime = DateTime.Now.ToString();
            }
            e.CurrentStatus = Strings.CancelledByUser;
            // Aborted runs are reported with a dedicated "Aborted" status instead of Success.
            if (_report != null) _report.Status = XmlReportStatus.Aborted;
            e.ProgressInPercent = 0;
            if (OperatingSystem.IsWindows()) SetThreadExecutionState(NativeTypes.EXECUTION_STATE.ES_CONTINUOUS);
            // The report is saved after its status became Aborted, so both the saved file and the
            // erasure record carry that status.
            SaveReport(e);
            CompleteErasureRecord(e);
            e.DataGridLogMessage = Strings.CancelledByUser;
            e.TaskExecutionFinished = true;
            // The final message is not marked as failed for a user stop.
            e.Result = true;
            // Reveal the (partial) erase log for aborted runs too.
            e.SavedEraseLogPath = _eraseLog?.PrimaryPath ?? string.Empty;
            e.EraseLogError = _eraseLogError;
            InvokeEngineProgressMessage(e);
            SendEngineFinished(e);
        }

        /// <summary>
        /// Saves the report as xml-file to the given path
        /// </summary>
        /// <param name="path">Zielordner des Berichts</param>
        public static string SaveReport(string path) {
            // Returns empty when there is no report yet, and in Fortress mode when the reports
            // folder setting is empty; otherwise it returns the path from XmlReport.ToFileSystem,
            // and write failures propagate to the caller.
            if (_report == null) {
                return string.Empty;
            }
            try {
                if (SharedConfig.IsFortressMode == true) {
                    if(SharedConfig.UserSettings.ReportsFolder == string.Empty) return string.Empty;
                }
                return XmlReport.ToFileSystem(_report, path);
            }
            catch(Exception) {
                // The callers tell the user that the report could not be saved.
                throw;
            }
        }
    }
}
