/*
 * Runs a queue of erase tasks one at a time on a BackgroundWorker, turns their progress into
 * EngineProgressMessage events for the UI, and collects the results into an XmlReport. All run
 * state lives in static fields reached through the single static Instance, so only one run exists
 * at a time and each Start resets that state. InitAllTasks loads the task assembly and touches
 * each task's instance property, and Start queues the tasks and launches the worker. The worker's
 * ProgressChanged handler turns ExecutionEventArgs or WorkProgress states into EngineProgress
 * objects and counts failures. When the worker ends, RunWorkerCompleted deletes leftover temp
 * directories, optionally saves the report, sends a final progress message and raises
 * EngineFinished, while CancelOperation sets the stop flags that lead to the cancelled path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using QUALERIO.Function.Xml;
using FunctionCore;
using QUALERIO.Function.Properties;
using MelsaRa.SafeErase.FunctionNative;
using System.Collections.ObjectModel;

namespace QUALERIO.Function.Engine
{
    public partial class Controller : Component
    {
        /// <summary>
        /// Once _errorCount exceeds this value, from the 1001st failed progress message on,
        /// Task_InsertItemsIntoReport stops adding items to the report; progress messages keep
        /// being sent.
        /// </summary>
        private const int MaximumErrorCount = 1000;
        /// <summary>
        /// Built once when the type is first used; ProgressChanged and RunWorkerCompleted compare
        /// the handling thread's UI culture against it and reset it when it differs, so localized
        /// Strings resolve in the configured language.
        /// </summary>
        private static readonly CultureInfo CurrentCulture = new CultureInfo(SettingsClass.Language);
        /// <summary>
        /// Single instance behind all static members; the public constructors create other
        /// instances, but Start, CancelOperation, IsBusy and AllTaksFinished only use this one.
        /// </summary>
        private static readonly Controller Instance = new Controller();
        /// <summary>
        /// Filled by StartProcessing with a copy of the caller's tasks and drained by DoWork; null
        /// until the first Start.
        /// </summary>
        private static Queue<BaseTask> _tasksToDo = null;
        private static bool _autoSaveReportAfterExecution = false;
        /// <summary>
        /// Erase method of the current run, used for the start log line unless the run is
        /// SolidErase.
        /// </summary>
        private static NativeMethods.ESafeEraseMethode _engineMethod;
        /// <summary>
        /// Counts progress messages whose Result was false and is reset to zero on each Start;
        /// TaskFinished summaries do not add to it.
        /// </summary>
        private static int _errorCount;
        private static bool _onlyAnalyze;
        private static bool _isAutoClean;
        private static bool _isSolidErase;
        /// <summary>
        /// Report for the current run; null until the first Start, which SendEngineCanceled and
        /// SaveReport(string) both check for.
        /// </summary>
        private static XmlReport _report;
        private static string _saveReportFolder;
        /// <summary>
        /// Set false when the worker starts and true in SendEngineFinishedSuccessfully or
        /// SendEngineCanceled, so it reads true before any run.
        /// </summary>
        public bool AllTasksFinished = true;
        /// <summary>
        /// Log row texts of failed execution messages; StartProcessing replaces it with a new
        /// collection rather than clearing it, so a reference kept from an earlier run still holds
        /// that run's messages.
        /// </summary>
        public static Collection<string> ErrorMessages = new Collection<string>();

        private IContainer components;
        private BackgroundWorker bgWorker;


        /// <summary>
        /// Initializes a new instance of the <see cref="T:System.ComponentModel.Component" /> class.
        /// </summary>
        public Controller()
        {
            // Creates the BackgroundWorker and wires its three events; bgWorker must exist before
            // Start or Cancel can use it.
            InitializeComponent();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:System.ComponentModel.Component" /> class.
        /// </summary>
        /// <param name="container">Der <see cref="T:System.ComponentModel.IContainer" />, der das <see cref="T:System.ComponentModel.Component" />-Element enth√§lt.</param>
        public Controller(IContainer container)
        {
            // Registers with the container so that disposing the container also disposes this
            // component.
            container.Add(this);
            InitializeComponent();
        }

        /// <summary>
        /// Static view of Instance.AllTasksFinished for callers that hold no Controller object.
        /// </summary>
        public static bool AllTaksFinished { get { return Instance.AllTasksFinished; } }


        /// <summary>
        /// True while DoWork is running; BackgroundWorker.RunWorkerAsync throws
        /// InvalidOperationException when called while busy, so callers can check this before
        /// Start.
        /// </summary>
        public static bool IsBusy
        {
            get { return Instance.bgWorker.IsBusy; }
        }


        /// <summary>
        /// Resets all per-run static state, builds the report header and starts the worker; these
        /// fields must be set before RunWorkerAsync, because DoWork and the progress handlers read
        /// them from the first message on.
        /// </summary>
        private void StartProcessing(IEnumerable<BaseTask> tasksToDo,
                                     NativeMethods.ESafeEraseMethode
                                         method,
                                     bool onlyAnalyze, bool autoSaveReportAfterExecution,
                                     string reportSaveFolder, bool isAutoClean, bool isSolidErase)
        {
            // Windows call that keeps the system from sleeping during the run; it stays in effect
            // until SendEngineFinishedSuccessfully or SendEngineCanceled calls it again with
            // ES_CONTINUOUS alone.
            NativeMethods.SetThreadExecutionState(NativeTypes.EXECUTION_STATE.ES_CONTINUOUS |
                                                  NativeTypes.EXECUTION_STATE.ES_SYSTEM_REQUIRED);


            _autoSaveReportAfterExecution = autoSaveReportAfterExecution;
            _saveReportFolder = reportSaveFolder;
            _errorCount = 0;
            _isSolidErase = isSolidErase;

            _engineMethod = method;

            _onlyAnalyze = onlyAnalyze;
            // Copies the given tasks so later changes to the caller's collection do not affect the
            // run; DoWork dequeues them in the given order.
            _tasksToDo = new Queue<BaseTask>(tasksToDo);

            ErrorMessages = new Collection<string>();

            // Both stop flags are cleared here because Cancel leaves them set after a run, and
            // DoWork's loop condition would otherwise end the new run at once.
            MessageChannel.StopProcessingRequested = false;
            MessageChannel.ImmediateStopRequested = false;

            // Status starts as Success and is lowered to Warning by failed progress messages or
            // set to Aborted on cancel; StartTime is stamped again when WorkStarted is handled.
            _report = new XmlReport
                      {
                              Username = WindowsIdentity.GetCurrent().Name,
                              DeleteMethod = isSolidErase ? "SolidErase" : Constants.MethodTranslations[method],
                              DeleteMethodBriefDescription =
                                      Constants.MethodBriefDescriptions[method],
                              ProductName = Constants.ProductName,
                              ProductVersion = Constants.AssemblyFileVersion,
                              XmlReportTask = new XmlReportTask[] { },
                              StartTime = DateTime.Now.ToString(),
                              Status = XmlReportStatus.Success,
                              ShowLocationAndSignature = Settings.Default.ShowLocationAndSignatureOnReports,
                              IsAutoClean = isAutoClean,
                              ComputerName = Environment.MachineName
                      };


            // Analyze-only runs carry a warning text in the report.
            if (onlyAnalyze)
            {
                _report.AnalyzeOnlyWarning = Strings.AnalyseOnlyWarning;
            }

            ServiceInterface.WriteToLog("bgWorker.Run");
            // Runs backgroundWorker1_DoWork on a thread-pool thread; ProgressChanged and
            // RunWorkerCompleted are raised through the synchronization context captured here,
            // which is the UI thread when this is called from a form.
            bgWorker.RunWorkerAsync();
        }


        /// <summary>
        ///     Start processing of all tasks that are in the <see cref="tasksToDo" /> list.
        /// </summary>
        public static void Start(Collection<BaseTask> tasksToDo,
                                 NativeMethods.ESafeEraseMethode method,
                                 bool onlyAnalyze, bool autoSaveReportAfterExecution,
                                 string reportSaveFolder, bool isAutoClean, bool isSolidErase)
        {
            // Forwards to the single instance, so callers need no Controller object.
            Instance.StartProcessing(tasksToDo, method, onlyAnalyze,
                                     autoSaveReportAfterExecution, reportSaveFolder,
                                     isAutoClean, isSolidErase);
        }


        /// <summary>
        /// Worker-thread loop: processes queued tasks in order until the queue is empty or a stop
        /// is requested, and pauses while the message channel asks it to wait.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // The worker thread does not take the UI thread's culture, so it is set here for
            // localized texts built during processing.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(SettingsClass.Language);

            AllTasksFinished = false;
            // Percent 0 leaves ProgressInPercent at 0 in ProgressChanged; the WorkStarted state
            // makes it stamp StartTime and log the erase method.
            bgWorker.ReportProgress(0, new WorkProgress(WorkState.WorkStarted));
            ServiceInterface.SetUpdateInterval(250);

            // Cancel sets StopProcessingRequested, so the loop also ends during a pause; a task
            // already inside ProcessTask runs until that call returns.
            while (_tasksToDo.Count > 0 && !MessageChannel.StopProcessingRequested)
            {
                // Polls every 500 ms while a pause is requested, without dequeuing the next task.
                if (MessageChannel.CheckIfWaitForContinue())
                {
                    Thread.Sleep(500);
                    continue;
                }
                // Setting e.Cancel makes RunWorkerCompleted see Cancelled and take the cancel
                // path.
                if (((BackgroundWorker)sender).CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                try
                {
                    // The task is dequeued before it is processed, so one that throws is not
                    // retried; the exception is logged and the loop moves on to the next task.
                    BaseTask taskToDo = _tasksToDo.Dequeue();

                    ProcessTask(taskToDo);
                }
                catch (Exception exc)
                {
                    Helper.LogException(exc);
                }
            }
        }


        /// <summary>
        /// Loads the task assembly from the application folder and, for each type derived from
        /// BaseTask, calls the static getter of the property named by Resources.InstanceProperty so
        /// that each task creates its instance.
        /// </summary>
        public static void InitAllTasks()
        {
            // This call is outside the try block, so a missing or unloadable file throws to the
            // caller instead of being logged.
            Assembly currentAssembly = Assembly.LoadFile(Path.Combine(Application.StartupPath,
                                                                      Resources
                                                                              .SafeEraseFunctionDll));

            try
            {
                // Any exception here, such as GetProperty returning null for a type without the
                // named property, is caught below and ends the loop, so later types are not
                // initialized.
                Type[] types = currentAssembly.GetTypes();

                for (int i = 0; i < types.Length; i++)
                {
                    // IsSubclassOf is false for BaseTask itself, so only derived types are
                    // touched.
                    if (types[i].IsSubclassOf(typeof (BaseTask)))
                    {
                        {
                            // Both arguments are null because a static getter has no target and
                            // takes no parameters.
                            types[i].GetProperty(Resources.InstanceProperty).GetGetMethod().Invoke(null, null);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Helper.LogException(exc);
                ServiceInterface.WriteToLog(exc.Source);
                ServiceInterface.WriteToLog(exc.Message);

                // Reflection wraps an exception thrown by the getter in a
                // TargetInvocationException, so the real cause is in InnerException.
                if (exc.InnerException != null)
                {
                    ServiceInterface.WriteToLog(exc.InnerException.ToString());
                }
            }
        }


        /// <summary>
        /// Forwards a task's progress through bgWorker.ReportProgress, so it reaches
        /// backgroundWorker1_ProgressChanged on the thread that started the worker, with the
        /// ExecutionEventArgs as UserState.
        /// </summary>
        private void Task_ReportProgress(object sender, ExecutionEventArgs e)
        {
            bgWorker.ReportProgress(e.ProgressInPercent, e);
        }


        /// <summary>
        /// Groups the given file system objects by the id of their disk
        /// </summary>
        public static Dictionary<int, List<XmlFileSystemObject>> GroupXmlFileSystemObjectsByDisk(
                Collection<XmlFileSystemObject> objectsToGroup)
        {
            // Example: objects with DiskId 2, 0, 2 give {2: [first, third], 0: [second]}; each
            // list keeps input order, and an empty collection gives an empty dictionary.
            Dictionary<int, List<XmlFileSystemObject>> result = new Dictionary<int, List<XmlFileSystemObject>>();

            foreach (XmlFileSystemObject fso in objectsToGroup)
            {
                if (!result.ContainsKey(fso.DiskId))
                {
                    result.Add(fso.DiskId, new List<XmlFileSystemObject>());
                }

                List<XmlFileSystemObject> diskPart;
                // The key was ensured just above, so this lookup always succeeds.
                if (result.TryGetValue(fso.DiskId, out diskPart))
                {
                    diskPart.Add(fso);
                }
            }
            return result;
        }


        /// <summary>
        /// Returns each disk id once, taken from the grouping's keys; for DiskId 2, 0, 2 the result
        /// holds 2 and 0.
        /// </summary>
        public static int[] GetGroupedDiskIds(Collection<XmlFileSystemObject> objectsToGroup)
        {
            List<int> result = new List<int>();

            foreach (KeyValuePair<int, List<XmlFileSystemObject>> keyValuePair in
                GroupXmlFileSystemObjectsByDisk(objectsToGroup))
            {
                result.Add(keyValuePair.Key);
            }

            return result.ToArray();
        }


        /// <summary>
        /// Adds one item to the report: a file-system object under its disk when ObjectToInsert is
        /// set, otherwise a new task row built from the name, size, time and result.
        /// </summary>
        private static void Task_InsertItemsIntoReport(object sender, InsertItemsIntoReportEventArgs e)
        {
            // Once more than MaximumErrorCount failures have been counted, further report items
            // are dropped.
            if (_errorCount > MaximumErrorCount)
            {
                return;
            }
            if (e.ObjectToInsert != null)
            {
                _report.InsertXmlFileSystemObjectIntoReport(e.ObjectToInsert, e.DiskId);
            }
            else
            {
                _report.InsertNewReportTaskObject(e.ObjectName, e.Size, e.DateTime, e.Result, e.IsSubTask, e.DiskId);
            }
        }


        #region EngineProgressMessage Event

        /// <summary>
        ///     OperationProgress event for progress bar
        /// </summary>
        public static event EngineProgressMessage EngineProgressMessage;


        /// <summary>
        ///     OperationProgress Event
        /// </summary>
        private static void InvokeEngineProgressMessage(EngineProgressEventArgs.EngineProgress e)
        {
            // The delegate is copied first so an unsubscribe on another thread between the check
            // and the call cannot leave a null to invoke; sender is null because the event is
            // static.
            EngineProgressMessage engineProgressMessage = EngineProgressMessage;
            if (engineProgressMessage != null)
            engineProgressMessage(null, new EngineProgressEventArgs(e));
        }


        #endregion

        #region EngineFinished Event

        /// <summary>
        ///     Raised when the engine has finished or was canceled
        /// </summary>
        public static event EngineFinished EngineFinished;


        /// <summary>
        ///     Raises the EngineFinished event
        /// </summary>
        private static void SendEngineFinished(EngineProgressEventArgs.EngineProgress e)
        {
            // Raised after the final progress message as the last step of both the success path
            // and the cancel path.
            if (EngineFinished != null)
            {
                EngineFinished(null, new EngineProgressEventArgs(e));
            }
        }


        #endregion

        /// <summary>
        /// Runs on the thread that called RunWorkerAsync and turns the UserState, either
        /// ExecutionEventArgs from a task or WorkProgress from the controller, into one
        /// EngineProgress that is raised through EngineProgressMessage.
        /// </summary>
        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // es muss in ProgressChanged "gepumpt" werden, da es sonst mit der UI-Kultur kracht.
            if (!Equals(Thread.CurrentThread.CurrentUICulture, CurrentCulture))
            {
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }

            EngineProgressEventArgs.EngineProgress retVal = new EngineProgressEventArgs.EngineProgress();

            try
            {
                // Only values from 1 to 100 are copied; 0 or out-of-range values leave
                // ProgressInPercent at 0, which hides the bar.
                if (e.ProgressPercentage > 0 && e.ProgressPercentage <= 100)
                {
                    retVal.ProgressInPercent = e.ProgressPercentage;
                }

                // Holds the count as it stood before this message; the finally block may add one
                // afterwards.
                retVal.ErrorCount = _errorCount;

                ExecutionEventArgs executionEventArgs = e.UserState as ExecutionEventArgs;

                if (executionEventArgs != null)
                {
                    if (executionEventArgs.Task != null)
                    {
                        // Example: ProgramName "X" and Name "Clean" give "X Clean", while an empty
                        // ProgramName gives just "Clean".
                        retVal.CurrentTaskName = string.IsNullOrEmpty(executionEventArgs.Task.ProgramName)
                                                         ? executionEventArgs.Task.Name
                                                         : string.Format("{0} {1}",
                                                                         executionEventArgs.Task.ProgramName,
                                                                         executionEventArgs.Task.Name);
                        retVal.Task = executionEventArgs.Task;
                        // TaskCount is the number of task rows in the report so far, not the
                        // length of the queue.
                        retVal.TaskCount = _report.XmlReportTask.Length;
                    }

                    if (!string.IsNullOrEmpty(executionEventArgs.NameOfFileSystemObject))
                    {
                        retVal.ItemCount = string.Format("{0}:", executionEventArgs.NameOfFileSystemObject);
                    }

                    // Once cancellation is pending, both status texts show the cancellation text
                    // instead of the task's own status.
                    retVal.CurrentStatus = bgWorker.CancellationPending
                                                   ? Strings.CancellationPending
                                                   : executionEventArgs.Status;
                    retVal.CurrentStatusParallelProcessing = bgWorker.CancellationPending
                                                   ? Strings.CancellationPending
                                                   : retVal.CurrentTaskName;

                    retVal.CurrentObject = executionEventArgs.ObjectName;
                    retVal.ItemCount = executionEventArgs.Itemcount;
                    retVal.Pass = executionEventArgs.Pass;

                    retVal.TimeLeft = executionEventArgs.RemainingTime;

                    // TotalBytesToDo is turned into a readable size string for display.
                    retVal.DataAmount = Helper.GetReadableFileSize(executionEventArgs.TotalBytesToDo);

                    retVal.DiskId = executionEventArgs.DiskId;

                    // The first non-empty value among ErrMsg, the log row message and Status picks
                    // the branch; only the ErrMsg branch leaves TaskExecutionFinished false, and
                    // when all three are empty Result keeps its default true and the next grid row
                    // is not a new row.
                    if(!String.IsNullOrEmpty(executionEventArgs.ErrMsg))
                    {
                        retVal.DataGridLogMessage = executionEventArgs.DatagridViewLogRowMessage;
                        retVal.Result = executionEventArgs.Result;
                        retVal.DataGridNextRowIsNewRow = executionEventArgs.ExecutionFinished;
                    }
                    else if (!String.IsNullOrEmpty(executionEventArgs.DatagridViewLogRowMessage))
                    {
                        if (!String.IsNullOrEmpty(executionEventArgs.DatagridViewLogRowMessage))
                        {
                            retVal.DataGridLogMessage = executionEventArgs.DatagridViewLogRowMessage;
                        }
                        retVal.Result = executionEventArgs.Result;
                        retVal.DataGridNextRowIsNewRow = executionEventArgs.ExecutionFinished;
                        retVal.TaskExecutionFinished = executionEventArgs.ExecutionFinished;
                    }
                    else if (!String.IsNullOrEmpty(executionEventArgs.Status))
                    {
                        if (!String.IsNullOrEmpty(executionEventArgs.DatagridViewLogRowMessage))
                        {
                            retVal.DataGridLogMessage = executionEventArgs.DatagridViewLogRowMessage;
                        }
                        retVal.Result = executionEventArgs.Result;
                        retVal.DataGridNextRowIsNewRow = executionEventArgs.ExecutionFinished;
                        retVal.TaskExecutionFinished = executionEventArgs.ExecutionFinished;
                    }
                    else
                    {
                        retVal.DataGridNextRowIsNewRow = false;
                        retVal.TaskExecutionFinished = executionEventArgs.ExecutionFinished;
                    }

                    // A failed message lowers the report to Warning and records its log row text
                    // even when that text is empty; the finally block then counts it as one error.
                    if (!executionEventArgs.Result)
                    {
                        _report.Status = XmlReportStatus.Warning;
                        ErrorMessages.Add(executionEventArgs.DatagridViewLogRowMessage);
                    }
                }
                else
                {
                    // Any UserState that is not ExecutionEventArgs is treated as WorkProgress.
                    WorkProgress workProgress = (WorkProgress)e.UserState;

                    if (workProgress.Task != null)
                    {
                        retVal.CurrentTaskName = string.IsNullOrEmpty(workProgress.Task.ProgramName)
                                                         ? workProgress.Task.Name
                                                         : string.Format("{0} {1}",
                                                                         workProgress.Task.ProgramName,
                                                                         workProgress.Task.Name);
                        retVal.Task = workProgress.Task;
                        retVal.TaskCount = _report.XmlReportTask.Length;

                        retVal.CurrentStatusParallelProcessing = retVal.CurrentTaskName;
                    }

                    switch (workProgress.ProgressState)
                    {
                        case WorkState.CalculatingObjects:
                            retVal.CurrentStatus = Strings.CalculatingObjectCount;
                            if (!string.IsNullOrEmpty(retVal.ItemCount))
                                retVal.ItemCount = Strings.ItemCountIsBeingCalculating;
                            break;
                        case WorkState.CancellationPending:
                            retVal.CurrentStatusParallelProcessing = Strings.CancellationPending;
                            retVal.CurrentStatus = Strings.CancellationPending;
                            break;
                        case WorkState.WorkStarted:
                            retVal.CurrentStatus = Strings.Start;
                            // Restamps StartTime once the worker is actually running, replacing
                            // the value set in StartProcessing.
                            _report.StartTime = DateTime.Now.ToString();
                            if (_isSolidErase)
                            {
                                retVal.DataGridLogMessage = String.Format(Strings.StartingWorkWithMethod, "SolidErase");
                            }
                            else
                            {
                                retVal.DataGridLogMessage = String.Format(Strings.StartingWorkWithMethod,
                                                                        Constants.MethodTranslations[_engineMethod]);
                            }
                            // Result true keeps the start line from being counted as an error.
                            retVal.TaskExecutionFinished = true;
                            retVal.Result = true;
                            break;
                        // Reads workProgress.Task directly, so a NewTask message must carry a
                        // task.
                        case WorkState.NewTask:
                            retVal.ItemCount = string.Empty;
                            retVal.CurrentStatus = workProgress.Task.Name;
                            retVal.DataGridLogMessage = string.Format("{0}: {1}", Strings.StartingNewTask,
                                                                      retVal.CurrentTaskName);
                            retVal.DataGridStatusMessage = retVal.CurrentTaskName;
                            retVal.TaskExecutionFinished = true;
                            retVal.Result = true;
                            break;
                        case WorkState.CalculatingTimeStarted:
                            retVal.Result = true;
                            retVal.CurrentStatus = FunctionCore.StringResources.Strings.CalculatingRemainingTime;
                            retVal.TimeLeft = FunctionCore.StringResources.Strings.CalculatingRemainingTime;
                            break;
                        case WorkState.CalculatingTime:
                            retVal.Result = true;
                            retVal.CurrentStatus = FunctionCore.StringResources.Strings.CalculatingRemainingTime;
                            retVal.TimeLeft = FunctionCore.StringResources.Strings.CalculatingRemainingTime;
                            break;
                        case WorkState.CalculatingTimeFinished:
                            retVal.Result = true;
                            break;
                        case WorkState.TaskFinished:
                            // A stop request takes priority over the error count, so an aborted
                            // task reports failure whatever its own errors were.
                            if (MessageChannel.StopProcessingRequested)
                            {
                                retVal.Result = false;
                                retVal.CurrentStatus = Strings.TasksWereAborted;
                                retVal.CurrentStatusParallelProcessing = Strings.TasksWereAborted;
                            }
                            else if (workProgress.ErrorCountWhenFinished > 0)
                            {
                                retVal.Result = false;
                                retVal.CurrentStatus = string.Format(Strings.TaskFinishedWithErrors, workProgress.Task.Name,
                                                                     workProgress.ErrorCountWhenFinished);
                                retVal.CurrentStatusParallelProcessing = retVal.CurrentStatus;
                            }
                            else
                            {
                                retVal.Result = true;
                                retVal.CurrentStatus = string.Format(Strings.TaskFinishedSuccessfully, workProgress.Task.Name);
                                retVal.CurrentStatusParallelProcessing = retVal.CurrentStatus;
                            }
                            retVal.DataGridLogMessage = retVal.CurrentStatus;
                            retVal.TaskExecutionFinished = true;
                            break;
                        // Missing selected objects lower the report to Warning and add a failed
                        // task row; the finally block counts this as one error.
                        case WorkState.ObjectsAreMissing:
                            _report.Status = XmlReportStatus.Warning;
                            retVal.DataGridLogMessage = Strings.SelectedObjectsMissing;
                            retVal.Result = false;
                            _report.InsertNewReportTaskObject(Strings.SelectedObjectsMissing, string.Empty, false);
                            break;
                    }
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // The event is raised in every case, even if the body threw, with whatever retVal
                // holds by then; TaskFinished summaries never add to _errorCount, while any other
                // message with Result false adds one.
                if (e.UserState is WorkProgress &&
                 ((WorkProgress)e.UserState).ProgressState == WorkState.TaskFinished)
                {
                    InvokeEngineProgressMessage(retVal);
                }
                else
                {
                    if (!retVal.Result)
                    {
                        _errorCount++;
                    }
                    InvokeEngineProgressMessage(retVal);
                }
            }
        }


        /// <summary>
        /// Sets the stop flags first so DoWork's loop and running tasks see them, then posts a
        /// CancellationPending message and asks the worker to cancel; a second call while
        /// cancellation is pending only updates the flags.
        /// </summary>
        private void Cancel(bool immediateStopAllTasks)
        {
            MessageChannel.ImmediateStopRequested = immediateStopAllTasks;
            MessageChannel.StopProcessingRequested = true;
            if (bgWorker != null)
            {
                if (bgWorker.CancellationPending)
                {
                    return;
                }
                bgWorker.ReportProgress(0, new WorkProgress(WorkState.CancellationPending));
                bgWorker.CancelAsync();
            }
            else
            {
                // With no worker there is nothing to wait for, so the cancel notification goes out
                // at once.
                SendEngineCanceled();
            }
        }


        public static void CancelOperation(bool immediateStopAllTasks)
        {
            Instance.Cancel(immediateStopAllTasks);
        }


        /// <summary>
        /// Runs after DoWork returns; a cancelled worker or a stop request takes the cancel path
        /// and anything else takes the success path, and both first delete leftover temp
        /// directories.
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!Equals(Thread.CurrentThread.CurrentUICulture, CurrentCulture))
            {
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }
            if (e.Cancelled || MessageChannel.StopProcessingRequested)
            {
                CleanTempFiles();
                SendEngineCanceled();
                return;
            }
            CleanTempFiles();
            SendEngineFinishedSuccessfully();
        }


         /// <summary>
         /// Cleans the temp files that may have been left on one of the drives
         /// (as a result of a canceled solid erase operation)
         /// </summary>
        private void CleanTempFiles()
        {
            // Looks only at the root of each drive for directories matching the wildcard and
            // deletes each one with its contents; an error, such as from a drive that is not
            // ready, is logged, the rest of that drive is skipped and the next drive is tried.
            var drives = DriveInfo.GetDrives();

            foreach (var drive in drives)
            {
                try
                {
                    var dirs = Directory.GetDirectories(drive.RootDirectory.ToString(), "OOSERUBBERC*",
                                                  SearchOption.TopDirectoryOnly);

                    foreach (var dir in dirs)
                    {
                        Directory.Delete(dir, true);
                    }
                }
                catch (Exception ex)
                {
                    Helper.LogException(ex);
                }
            }
        }


        /// <summary>
        /// Success path: stamps EndTime, totals deleted items and bytes over all report tasks,
        /// releases the sleep block, saves the report if configured, then sends the final progress
        /// message and EngineFinished.
        /// </summary>
        private void SendEngineFinishedSuccessfully()
        {
            EngineProgressEventArgs.EngineProgress retVal = new EngineProgressEventArgs.EngineProgress();
            AllTasksFinished = true;

            _report.EndTime = DateTime.Now.ToString();

            // Shows the report's final status, for example Warning when any message failed during
            // the run.
            retVal.CurrentStatus = string.Format("{0} ({1})", Strings.AllTasksCompleted,
                                                 XmlReport.ReportStatusTranslations[_report.Status]);

            // getting the complete number of items to delete
            long size = 0;
            // Example: two tasks with 3 and 2 deleted objects give 5 items, and their non-empty
            // ObjectSize strings are converted to bytes and summed; objects without a size add to
            // the item count only.
            int items = 0;
            if (_report.XmlReportTask != null)
            {
                foreach (XmlReportTask task in _report.XmlReportTask)
                {
                    if (task.XmlReportDeletedObject != null)
                    {
                        items += task.XmlReportDeletedObject.Length;
                        
                        foreach (var deletedObject in task.XmlReportDeletedObject)
                        {
                            if (!string.IsNullOrEmpty(deletedObject.ObjectSize))
                            {
                                size += FunctionCore.Helper.ConvertToBytes(deletedObject.ObjectSize);
                            }
                        }
                    }
                }
            }

            retVal.ItemCount = items.ToString();
            retVal.Pass = _report.DeleteMethod;
            retVal.DataAmount = Helper.GetReadableFileSize(size);
            retVal.ProgressInPercent = 0; //Hide the progress bar

            NativeMethods.SetThreadExecutionState(NativeTypes.EXECUTION_STATE.ES_CONTINUOUS);

            // Saving comes before the completion line so that any save message appears first in
            // the log grid; SaveReport overwrites DataGridLogMessage, Result and
            // TaskExecutionFinished, which are set again just below.
            SaveReport(retVal);

            retVal.DataGridLogMessage = Strings.AllTasksCompleted;
            retVal.Result = true;
            retVal.TaskExecutionFinished = true;

            InvokeEngineProgressMessage(retVal);

            SendEngineFinished(retVal);
        }


        /// <summary>
        /// Acts only when auto-save is on: writes the report to _saveReportFolder and sends one
        /// progress message saying whether that worked. An empty path counts as a failure, except
        /// when Helper.AmIPE() is true and no ReportsFolder is set, where SaveReport(string)
        /// returns empty without writing.
        /// </summary>
        private static void SaveReport(EngineProgressEventArgs.EngineProgress retVal)
        {
            if (_autoSaveReportAfterExecution)
            {
                retVal.DataGridLogMessage = Strings.ReportWasAutomaticallySaved;
                retVal.TaskExecutionFinished = true;
                retVal.Result = true;

                try
                {
                    retVal.SavedReportPath = Controller.SaveReport(_saveReportFolder);
                    if (string.IsNullOrEmpty(retVal.SavedReportPath) &&
                        !(Helper.AmIPE() && Settings.Default.ReportsFolder == string.Empty))
                    {
                        retVal.Result = false;
                        retVal.DataGridLogMessage = Strings.ReportCannotWriteToGivenPath;
                    }
                }
                catch (Exception e)
                {
                    retVal.Result = false;
                    retVal.DataGridLogMessage = Strings.ReportCannotWriteToGivenPath;
                    retVal.TaskExecutionFinished = true;
                    Helper.LogException(e);
                }

                InvokeEngineProgressMessage(retVal);
            }
        }


        /// <summary>
        /// Cancel path, also reachable before any Start, which is why _report is checked for null;
        /// the status becomes Aborted before saving so that a saved report records the abort.
        /// </summary>
        private void SendEngineCanceled()
        {
            EngineProgressEventArgs.EngineProgress retVal = new EngineProgressEventArgs.EngineProgress();
            AllTasksFinished = true;

            if (_report != null)
            {
                _report.EndTime = DateTime.Now.ToString();
            }

            retVal.CurrentStatus = Strings.CancelledByUser;
            if (_report != null)
            {
                _report.Status = XmlReportStatus.Aborted;
            }
            retVal.ProgressInPercent = 0; //Hide the progress bar

            NativeMethods.SetThreadExecutionState(NativeTypes.EXECUTION_STATE.ES_CONTINUOUS);

            SaveReport(retVal);

            retVal.DataGridLogMessage = Strings.CancelledByUser;
            retVal.TaskExecutionFinished = true;
            retVal.Result = true;

            InvokeEngineProgressMessage(retVal);

            SendEngineFinished(retVal);
        }


        /// <summary>
        /// Writes the current report to the given path and returns what XmlReport.ToFileSystem
        /// returns; it returns an empty string when there is no report, when Helper.AmIPE() is true
        /// and no ReportsFolder is set, or when writing throws, in which case the exception is
        /// logged.
        /// </summary>
        public static string SaveReport(string path)
        {
            if (_report == null)
            {
                return string.Empty;
            }

            try
            {
                if (Helper.AmIPE() && (Settings.Default.ReportsFolder == string.Empty))
                {
                    return string.Empty;
                }
                return XmlReport.ToFileSystem(_report, path);
            }
            catch (Exception e)
            {
                Helper.LogException(e);
                return string.Empty;
            }
        }


        #region Dispose

        /// <summary>
        /// Disposes the designer container when disposing is true, then lets Component finish its
        /// own cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #endregion
        #region Component Designer generierter Code

        /// <summary> 
        /// Erforderliche Methode f√ºr die Designerunterst√ºtzung 
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor ge√§ndert werden.
        /// </summary>
        private void InitializeComponent()
        {
            bgWorker = new BackgroundWorker();
            bgWorker.WorkerReportsProgress = true;
            bgWorker.WorkerSupportsCancellation = true;

            bgWorker.DoWork += backgroundWorker1_DoWork;
            bgWorker.RunWorkerCompleted += backgroundWorker1_RunWorkerCompleted;
            bgWorker.ProgressChanged += backgroundWorker1_ProgressChanged;
        }

        #endregion
        #region EngineProgressEventArgs

        /// <summary>
        /// Carries one EngineProgress snapshot to EngineProgressMessage and EngineFinished
        /// handlers.
        /// </summary>
        public class EngineProgressEventArgs : EventArgs
        {
            public EngineProgressEventArgs()
            {
            }


            public EngineProgressEventArgs(EngineProgress progress)
            {
                Progress = progress;
            }


            public EngineProgress Progress { get; set; }

            /// <summary>
            /// A new snapshot is built for each message; the constructor's defaults mean an unset
            /// field shows empty text, DiskId -1, TaskCount 1, Result true and a new grid row.
            /// </summary>
            public class EngineProgress
            {
                public EngineProgress()
                {
                    CurrentObject = string.Empty;
                    CurrentStatus = string.Empty;
                    CurrentTaskName = string.Empty;
                    DataAmount = string.Empty;
                    DataGridLogMessage = string.Empty;
                    DataGridStatusMessage = string.Empty;
                    ItemCount = string.Empty;
                    Pass = string.Empty;
                    TimeLeft = string.Empty;
                    TaskCount = 1;
                    SavedReportPath = string.Empty;
                    DiskId = -1;
                    DataGridNextRowIsNewRow = true;
                    Result = true;
                    CurrentStatusParallelProcessing = string.Empty;
                }


                public string CurrentObject { get; set; }
                public string CurrentStatus { get; set; }
                public string CurrentStatusParallelProcessing { get; set; }
                public string CurrentTaskName { get; set; }
                public string DataAmount { get; set; }
                public bool DataGridNextRowIsNewRow { get; set; }
                public string DataGridLogMessage { get; set; }
                public string DataGridStatusMessage { get; set; }
                public int ErrorCount { get; set; }
                public int TaskCount { get; set; }
                public string ItemCount { get; set; }
                public string Pass { get; set; }
                public int ProgressInPercent { get; set; }
                public bool Result { get; set; }
                public BaseTask Task { get; set; }
                public bool TaskExecutionFinished { get; set; }
                public string TimeLeft { get; set; }
                public string SavedReportPath { get; set; }
                public int DiskId { get; set; }
            }
        }


        #endregion

        #region CancelRequestedEventArgs

        /// <summary>
        /// Carries whether a cancellation should stop at once.
        /// </summary>
        public class CancelRequestedEventArgs : EventArgs
        {
            public CancelRequestedEventArgs()
            {
            }


            public CancelRequestedEventArgs(bool cancelImmediately)
            {
                CancelImmediately = cancelImmediately;
            }


            public bool CancelImmediately { get; set; }
        }


        #endregion
    }
}
