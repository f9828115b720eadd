/*
 * Runs a queue of erase tasks on one BackgroundWorker owned by a private static instance and
 * builds a single XmlReport for the whole run. Start copies its settings into static fields,
 * resets the stop flags, creates the report and starts the worker. DoWork then dequeues tasks, and
 * ProcessTask hands each one to the processors that match its contents and type, attaching this
 * class's progress and report handlers only for the duration of each call. Every progress report
 * becomes a fresh EngineProgress raised through EngineProgressMessage, and failed results raise a
 * per-task error count. When the run completes or is cancelled, temp folders are removed, the
 * report is saved if requested, and EngineFinished is raised.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using MelsaRa.SafeErase.FunctionNative;
using MelsaRa.SafeErase.FunctionNano.Configuration;
using MelsaRa.SafeErase.Resources.Properties;
using static MelsaRa.SafeErase.FunctionNative.NativeMethods;

namespace MelsaRa.SafeErase.FunctionNano
{
  public class Controller : Component
  {
    /// <summary>
    /// Once _errorCount exceeds this value, Task_InsertItemsIntoReport stops adding rows, so from
    /// the 1001st counted failure of a task onward nothing more is added. The count is reset at the
    /// start of each task, so the limit applies per task.
    /// </summary>
    private const int MaximumErrorCount = 1000;
    /// <summary>
    /// Captured once at type initialization. ProgressChanged and RunWorkerCompleted restore the
    /// thread's UI culture to this value before building any text.
    /// </summary>
    private static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;
    /// <summary>
    /// All static members forward to this single instance. It is created during static
    /// initialization, so its BackgroundWorker exists before any static member can use it.
    /// </summary>
    private static readonly Controller Instance = new Controller();
    /// <summary>
    /// Carries one EngineProgress snapshot to EngineProgressMessage and EngineFinished handlers.
    /// </summary>
    public class EngineProgressEventArgs : EventArgs
    {
      public EngineProgressEventArgs(EngineProgress progress)
      {
        Progress = progress;
      }

      public EngineProgress Progress { get; set; }

      public class EngineProgress
      {
        /// <summary>
        /// Strings start empty rather than null, so handlers can show them without null checks.
        /// TaskCount starts at 1, DiskId at -1, and Result and DataGridNextRowIsNewRow at true,
        /// while ProgressInPercent, ErrorCount, TaskExecutionFinished and Task keep their type
        /// defaults. ProgressChanged builds a new instance for every report, so any field it does
        /// not set keeps these values.
        /// </summary>
        public EngineProgress()
        {
          CurrentObject                 = string.Empty;
          CurrentStatus                 = string.Empty;
          CurrentTaskName               = string.Empty;
          DataAmount                    = string.Empty;
          DataGridLogMessage            = string.Empty;
          DataGridStatusMessage         = string.Empty;
          ItemCount                     = string.Empty;
          Pass                          = string.Empty;
          TimeLeft                      = string.Empty;
          TaskCount                     = 1;
          SavedReportPath               = string.Empty;
          DiskId                        = -1;
          DataGridNextRowIsNewRow       = true;
          Result                        = true;
          CurrentStatusParallelProcessing = string.Empty;
        }

        public string    CurrentObject  { get; set; }
        public string    CurrentStatus  { get; set; }
        public string    CurrentStatusParallelProcessing { get; set; }
        public string    CurrentTaskName  { get; set; }
        public string    DataAmount  { get; set; }
        public bool      DataGridNextRowIsNewRow  { get; set; }
        public string    DataGridLogMessage  { get; set; }
        public string    DataGridStatusMessage  { get; set; }
        public int       ErrorCount  { get; set; }
        public int       TaskCount  { get; set; }
        public string    ItemCount  { get; set; }
        public string    Pass  { get; set; }
        public int       ProgressInPercent  { get; set; }
        public bool      Result  { get; set; }
        public BaseTask  Task  { get; set; }
        public bool      TaskExecutionFinished  { get; set; }
        public string    TimeLeft  { get; set; }
        public string    SavedReportPath  { get; set; }
        public int       DiskId  { get; set; }
      }
    }

    /// <summary>
    /// The static run state below is written by StartProcessing before the worker starts, and then
    /// read by the worker thread and by the progress and completion handlers. A new Start replaces
    /// all of it.
    /// </summary>
    private static Queue<BaseTask>                                      _tasksToDo;
    private static bool                                                 _autoSaveReportAfterExecution;
    private static NativeMethods.ESafeEraseMethode                      _engineMethod;
    /// <summary>
    /// Reset to 0 in ProcessTask on the worker thread and incremented in ProgressChanged for each
    /// report whose Result is false.
    /// </summary>
    private static int                                                  _errorCount;
    private static bool                                                 _onlyAnalyze;
    private static bool                                                 _isSolidErase;
    private        IContainer                                           components;
    /// <summary>
    /// Created and wired in InitializeComponent; IsBusy, ReportProgress and the cancel path all
    /// rely on it.
    /// </summary>
    private        BackgroundWorker                                     bgWorker = null;
    /// <summary>
    /// False from the beginning of DoWork until SendEngineFinishedSuccessfully or
    /// SendEngineCanceled sets it back to true.
    /// </summary>
    public         bool                                                 AllTasksFinished = true;
    private static XmlReport                                            _report;
    private static string                                               _saveReportFolder;

    /// <summary>
    /// Replaced by a new collection on every Start, so a reference taken earlier keeps the previous
    /// run's messages. ProgressChanged adds the log row message of each failed ExecutionEventArgs
    /// that has one.
    /// </summary>
    public static Collection<string> ErrorMessages = new Collection<string>();

    public Controller()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Registering with the container lets the container dispose this component along with its
    /// other components.
    /// </summary>
    public Controller(IContainer container)
    {
      container.Add(this);
      InitializeComponent();
    }

    /// <summary>
    /// Reads the flag of the shared static instance, not of any instance created through a public
    /// constructor.
    /// </summary>
    public static bool AllTaksFinished
    {
      [DebuggerStepThrough]
      get { return Instance.AllTasksFinished; }
    }

    /// <summary>
    /// Reflects the shared static instance's worker, which is the one Start uses.
    /// </summary>
    public static bool IsBusy
    {
      get { return Instance.bgWorker.IsBusy; }
    }

    /// <summary>
    /// The settings are stored into the static fields and the report is created before
    /// RunWorkerAsync, because DoWork and the handlers read only those fields. ES_CONTINUOUS |
    /// ES_SYSTEM_REQUIRED is requested for the duration of the run; SendEngineFinishedSuccessfully
    /// and SendEngineCanceled clear it again by passing ES_CONTINUOUS alone.
    /// </summary>
    private void StartProcessing(IEnumerable<BaseTask>               tasksToDo, 
                                 NativeMethods.ESafeEraseMethode     method,
                                 bool                                 onlyAnalyze,
                                 bool                                 autoSaveReportAfterExecution,
                                 string                               reportSaveFolder,
                                 bool                                isAutoClean,
                                 bool isSolidErase)
    {

      SetThreadExecutionState(NativeTypes.EXECUTION_STATE.ES_CONTINUOUS | NativeTypes.EXECUTION_STATE.ES_SYSTEM_REQUIRED);
      _autoSaveReportAfterExecution = autoSaveReportAfterExecution;
      _saveReportFolder             = reportSaveFolder;

      _isSolidErase  = isSolidErase;
      _engineMethod = method;
      _onlyAnalyze  = onlyAnalyze;
      // The Queue constructor copies the sequence, so later changes to the caller's collection do
      // not affect the run.
      _tasksToDo    = new Queue<BaseTask>(tasksToDo);
      ErrorMessages = new Collection<string>();

      // Both flags are cleared here because a stop request left over from an earlier run would
      // otherwise end DoWork's loop before any task runs.
      MessageChannel.StopProcessingRequested = false;
      MessageChannel.ImmediateStopRequested = false;

      // DeleteMethod uses Strings.Method_SolidErase in SolidErase mode and
      // MethodTranslations[method] otherwise, but MethodBriefDescriptions[method] is read in both
      // cases. XmlReportTask starts as an empty array that grows as ProcessTask inserts tasks.
      // Status starts as Success and may later be lowered to Warning or Aborted. StartTime is
      // stamped again when the worker reports WorkStarted.
      _report = new XmlReport
                {
                  Username                        = ((WindowsIdentity) WindowsIdentity.GetCurrent()).Name,
                  DeleteMethod                    = isSolidErase
                                                    ? Strings.Method_SolidErase
                                                    : Constants.MethodTranslations[method],
                  DeleteMethodBriefDescription    = Constants.MethodBriefDescriptions[method],
                  ProductName                     = Constants.ProductName,
                  ProductVersion                  = Constants.AssemblyFileVersion,
                  XmlReportTask                   = new XmlReportTask[0],
                  StartTime                       = DateTime.Now.ToString(),
                  Status                          = XmlReportStatus.Success,
                  ShowLocationAndSignature        = SharedConfig.UserSettings.ShowLocationAndSignatureOnReports,
                  IsAutoClean                     = isAutoClean,
                  ComputerName                    = Environment.MachineName,
                };

      if(onlyAnalyze)
      {
        _report.AnalyzeOnlyWarning = Strings.AnalyseOnlyWarning;
      }

      ServiceInterface.WriteToLog("bgWorker.Run");
      // RunWorkerAsync throws InvalidOperationException if the worker is still busy, and by that
      // point the static fields above have already been replaced.
      bgWorker.RunWorkerAsync();
    }

    /// <summary>
    /// The public entry point; it forwards everything to the shared instance.
    /// </summary>
    public static void Start(Collection<BaseTask>               tasksToDo, NativeMethods.ESafeEraseMethode method, bool onlyAnalyze, 
                             bool                               autoSaveReportAfterExecution, string reportSaveFolder, bool isAutoClean,bool isSolidErase)
    {
      Instance.StartProcessing(tasksToDo, method, onlyAnalyze, autoSaveReportAfterExecution, reportSaveFolder, isAutoClean,isSolidErase);
    }

    /// <summary>
    /// Runs on a thread-pool thread, which does not inherit the UI culture, so the culture is set
    /// here. Each pass through the loop either sleeps 500 ms while paused, leaves when cancellation
    /// is pending, or dequeues and processes one task. An exception from one task is logged, and
    /// the loop moves on to the next. Cancel also sets StopProcessingRequested, so the while
    /// condition ends the loop even during a pause, without setting e.Cancel; RunWorkerCompleted
    /// checks that flag as well.
    /// </summary>
    private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
    {
      // fortress compability
      Thread.CurrentThread.CurrentUICulture = SharedConfig.CurrentCulture;


      AllTasksFinished = false;

      // The WorkStarted report carries no task. ProgressChanged handles it by restamping the
      // report start time and logging the chosen method.
      bgWorker.ReportProgress(0, new WorkProgress(WorkState.WorkStarted));
      ServiceInterface.SetUpdateInterval(250);

      // If _tasksToDo is null, the null-conditional comparison yields false and the loop does not
      // run.
      while (_tasksToDo?.Count > 0 && 
             !MessageChannel.StopProcessingRequested)
      {
        if (MessageChannel.CheckIfWaitForContinue())
        {
          // process paused sleep for 0.5s
          Thread.Sleep(500);
          continue;
        }
        if ((sender as BackgroundWorker)?.CancellationPending ?? false)
        {
          e.Cancel = true;
          return;
        }
        try
        {
          // The task is dequeued before it is processed, so a task that throws is not retried.
          ProcessTask(_tasksToDo.Dequeue());
        }
        catch(Exception err)
        {
          Helper.LogException(err);
        }
      }
    }

    /// <summary>
    /// Loads "oosefunction.dll" from the folder of this assembly. For every type derived from
    /// BaseTask, it invokes the getter of the static property named by
    /// SharedGlobals.InstanceProperty, with a null target. The try block covers the whole loop, so
    /// any exception, such as a type without that property, stops the scan for the remaining types;
    /// it is logged and not rethrown. A failure in LoadFile itself is outside the try block and
    /// reaches the caller.
    /// </summary>
    public static void InitAllTasks()
    {
      var assem = Assembly.LoadFile(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "oosefunction.dll"));
      try
      {
        var ExportedTypes = assem.GetTypes();
        for (int i = 0; i < ExportedTypes.Length; i++)
        {
          if (ExportedTypes[i].IsSubclassOf(typeof(BaseTask)))
          {
            ExportedTypes[i].GetProperty(SharedGlobals.InstanceProperty).GetGetMethod().Invoke(null, null);
          }
        }
      }
      catch (Exception ex)
      {
        Helper.LogException(ex);
        ServiceInterface.WriteToLog(ex.Source);
        ServiceInterface.WriteToLog(ex.Message);
        if (ex.InnerException != null) ServiceInterface.WriteToLog(ex.InnerException.ToString());
      }
    }

    /// <summary>
    /// Handles one task in a fixed order. The report task is inserted first, so TaskCount in later
    /// reports includes it. SQLite objects are handled next, then the resolved folder, file and
    /// registry-key list goes to SecureMove or FileFoldersWiping, and finally the type-specific
    /// processors run. The steps are independent, so one task can pass through several of them.
    /// Each processor's events are attached just before its call and detached right after, so
    /// handlers do not pile up across tasks.
    /// </summary>
    private void ProcessTask(BaseTask task)
    {
      _errorCount              = 0;

      _report?.InsertNewReportTask(task);
      bgWorker.ReportProgress(0, new WorkProgress(task, WorkState.NewTask));
      bgWorker.ReportProgress(0, new WorkProgress(task, WorkState.CalculatingObjects));

      // Only Folder, File and RegistryKey objects go into the engine list, and an empty or null
      // result skips the file-wiping step below.
      string objectListForSafeEraseEngine = XmlFileSystemObject.CreateListForSafeEraseEngine(task.ResolveTargetObjects(), new[]
                                                                                                                            {
                                                                                                                              XmlFileSystemObjectType.Folder,
                                                                                                                              XmlFileSystemObjectType.File,
                                                                                                                              XmlFileSystemObjectType.RegistryKey
                                                                                                                            });
      if ((task.SqLiteModifikationObjects != null) &&
          (task.SqLiteModifikationObjects.Count != 0))
      {
        SqLiteDBDelete.ChangedState        += Task_ReportProgress;
        SqLiteDBDelete.InsertItemsIntoReport += Task_InsertItemsIntoReport;
        SqLiteDBDelete.DoProcessing(_onlyAnalyze, task);
        SqLiteDBDelete.ChangedState        -= Task_ReportProgress;
        SqLiteDBDelete.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
      }

      if (!string.IsNullOrEmpty(objectListForSafeEraseEngine)) // if objects exists
      {
        if (task is SecureMoveTask)
        {
          SecureMove.SecureMoveChangedState        += Task_ReportProgress;
          SecureMove.InsertItemsIntoReport += Task_InsertItemsIntoReport;
          if (task.TargetForFileMove != null)
          {
            // A SecureMoveTask without TargetForFileMove moves nothing, but its handlers are still
            // attached and detached.
            SecureMove.StartProcessing(_engineMethod, objectListForSafeEraseEngine, task.TargetForFileMove);
          }
          SecureMove.SecureMoveChangedState        -= Task_ReportProgress;
          SecureMove.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
        }
        else
        {
          FileFoldersWiping.FileFoldersWipingChangedState      += Task_ReportProgress;
          FileFoldersWiping.InsertItemsIntoReport += Task_InsertItemsIntoReport;
          FileFoldersWiping.StartProcessing(_engineMethod, _onlyAnalyze, objectListForSafeEraseEngine, task);
          FileFoldersWiping.FileFoldersWipingChangedState      -= Task_ReportProgress;
          FileFoldersWiping.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
        }
      }
      // if errororeventlog folder delete
      else if(task.Id == new Guid("{F2451503-CF67-401c-B6EB-1B933781939A}")     ||
              task.Id == new Guid("{de666b05-ed4b-4bea-a16a-50b3b6a3adc3}")     ||
              task.Id == new Guid("{512FFC26-3417-496a-9D04-9E7BCD20DE09}")     ||
              task.Id == new Guid("{CE1A1A48-1109-4852-9B63-D1BE6AE07DF9}"))
      {
        // For these four task ids, FileFoldersWiping runs even though the object list is empty.
        FileFoldersWiping.FileFoldersWipingChangedState += Task_ReportProgress;
        FileFoldersWiping.InsertItemsIntoReport         += Task_InsertItemsIntoReport;

        FileFoldersWiping.StartProcessing(_engineMethod, _onlyAnalyze, objectListForSafeEraseEngine, task);

        FileFoldersWiping.FileFoldersWipingChangedState -= Task_ReportProgress;
        FileFoldersWiping.InsertItemsIntoReport         -= Task_InsertItemsIntoReport;
      }
      

      if(task is DeleteRecyclerTask)
      {
        DeleteTrash.DeleteTrashChangedState        += Task_ReportProgress;
        DeleteTrash.InsertItemsIntoReport += Task_InsertItemsIntoReport;
        DeleteTrash.StartProcessing(_engineMethod, _onlyAnalyze);
        DeleteTrash.DeleteTrashChangedState        -= Task_ReportProgress;
        DeleteTrash.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
      }
      if(task is FreeSpaceWipingTask)
      {
        ServiceInterface.WriteToLog("Task is FreeSpaceWiping");
        FreeSpaceWiping.FreeSpaceWipingChangedState        += Task_ReportProgress;
        FreeSpaceWiping.InsertItemsIntoReport              += Task_InsertItemsIntoReport;
        FreeSpaceWiping.StartProcessing(task, _engineMethod, _onlyAnalyze);
        FreeSpaceWiping.FreeSpaceWipingChangedState        -= Task_ReportProgress;
        FreeSpaceWiping.InsertItemsIntoReport              -= Task_InsertItemsIntoReport;
      }

      if(task is DiskEraseTask)
      {
        EraseDisk.DiskEraseChangedState += Task_ReportProgress;
        EraseDisk.InsertItemsIntoReport += Task_InsertItemsIntoReport;
        EraseDisk.StartProcessing(task, _engineMethod, _onlyAnalyze);
        EraseDisk.DiskEraseChangedState -= Task_ReportProgress;
        EraseDisk.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
      }
      // Waits 250 ms before the TaskFinished report, which always carries 100 percent.
      Thread.Sleep(250);
      // ErrorCountWhenFinished is the value of _errorCount read on the worker thread at this
      // moment.
      bgWorker.ReportProgress(100, new WorkProgress(task, WorkState.TaskFinished, _errorCount));
    }

    /// <summary>
    /// Forwards a processor event with the event itself as user state, so ProgressChanged takes its
    /// ExecutionEventArgs branch.
    /// </summary>
    private void Task_ReportProgress(object sender, ExecutionEventArgs e)
    {
      bgWorker.ReportProgress(e.ProgressInPercent, e);
    }

    /// <summary>
    /// Groups the objects by DiskId and keeps their input order within each list. For example,
    /// objects a, b and c with DiskIds 0, 1 and 0 give {0: [a, c], 1: [b]}. Empty input gives an
    /// empty dictionary.
    /// </summary>
    public static Dictionary<int, List<XmlFileSystemObject>> GroupXmlFileSystemObjectsByDisk(IEnumerable<XmlFileSystemObject> objectsToGroup)
    {
      var retVal = new Dictionary<int, List<XmlFileSystemObject>>();
      foreach(var item in objectsToGroup)
      {
        if(!retVal.ContainsKey(item.DiskId))
        {
          retVal.Add(item.DiskId, new List<XmlFileSystemObject>());
        }
        // After the add above, TryGetValue always succeeds.
        if(retVal.TryGetValue(item.DiskId, out var fileSystemObjectList))
        {
          fileSystemObjectList.Add(item);
        }
      }
      return retVal;
    }

    /// <summary>
    /// Adds one row to the current report task and does nothing when no report exists.
    /// </summary>
    private static void Task_InsertItemsIntoReport(object sender, InsertItemsIntoReportEventArgs e)
    {
      if(_errorCount > MaximumErrorCount)
      {
        return;
      }
      _report?.InsertNewReportTaskObject(e.ObjectName, e.Size, e.DateTime, e.Result, e.IsSubTask, e.DiskId);
    }

    /// <summary>
    /// Raised with a null sender. During a run, the events come from ProgressChanged and from the
    /// completion methods.
    /// </summary>
    public static event EngineProgressMessage  EngineProgressMessage = null;

    private static void InvokeEngineProgressMessage(EngineProgressEventArgs.EngineProgress e)
    {
      EngineProgressMessage?.Invoke(null, new EngineProgressEventArgs(e));
    }

    /// <summary>
    /// Raised once per run, after the final EngineProgressMessage, from either the finished path or
    /// the cancelled path.
    /// </summary>
    public static event EngineFinished EngineFinished = null;

    private static void SendEngineFinished(EngineProgressEventArgs.EngineProgress e)
    {
      EngineFinished?.Invoke(null, new EngineProgressEventArgs(e));
    }

    /// <summary>
    /// Builds a new EngineProgress from one of two kinds of user state: an ExecutionEventArgs
    /// forwarded from a processor, or a WorkProgress posted by this class. Any other type fails the
    /// WorkProgress cast. Whichever branch runs, the finally block raises EngineProgressMessage.
    /// </summary>
    private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      EngineProgressEventArgs.EngineProgress retVal = new EngineProgressEventArgs.EngineProgress();
      try
      {
        // some times UI Culture gets reset by more than one place
        if(!Equals(Thread.CurrentThread.CurrentUICulture, CurrentCulture))
        {
          Thread.CurrentThread.CurrentUICulture = CurrentCulture;
        }

        // Only 1 to 100 is copied; a report with 0 or with more than 100 leaves ProgressInPercent
        // at 0.
        if(e.ProgressPercentage > 0 && e.ProgressPercentage < 101)
        {
          retVal.ProgressInPercent = e.ProgressPercentage;
        }

        retVal.ErrorCount = _errorCount;

        var ps = e.UserState as ExecutionEventArgs;
        if(ps != null)
        {
          if(ps.Task != null)
          {
            // The task name gets ProgramName and a space in front of it when ProgramName is set,
            // for example "ProgramName Name"; otherwise it is Name alone.
            retVal.CurrentTaskName = string.IsNullOrEmpty(ps.Task.ProgramName) ? ps.Task.Name : ps.Task.ProgramName + " " + ps.Task.Name;
            retVal.Task            = ps.Task;
            retVal.TaskCount       = _report?.XmlReportTask.Length ?? 0;
          }

          if(!string.IsNullOrEmpty(ps.NameOfFileSystemObject))
          {
            retVal.ItemCount = ps.NameOfFileSystemObject + ":";
          }
          // While cancellation is pending, both status texts show CancellationPending instead of
          // the processor's status.
          retVal.CurrentStatus  = bgWorker.CancellationPending ? Strings.CancellationPending : ps.Status;
          retVal.CurrentStatusParallelProcessing = bgWorker.CancellationPending ? Strings.CancellationPending : retVal.CurrentTaskName;
          retVal.CurrentObject  = ps.ObjectName;
          retVal.ItemCount      = ps.Itemcount;
          retVal.Pass           = ps.Pass;
          retVal.TimeLeft       = ps.RemainingTime;
          retVal.DataAmount     = Helper.GetReadableFileSize(ps.TotalBytesToDo);
          retVal.DiskId         = ps.DiskId;
          retVal.DataGridStatusMessage = retVal.ItemCount;

          // The datagrid fields take their values from the first of these that is non-empty:
          // ErrMsg, then the log row message, then Status. The ErrMsg branch leaves
          // TaskExecutionFinished false.
          if (!string.IsNullOrEmpty(ps.ErrMsg)) // error or ending of datagrid
          {
            retVal.DataGridLogMessage = ps.DatagridViewLogRowMessage;
            retVal.Result             = ps.Result;
            retVal.DataGridNextRowIsNewRow = ps.ExecutionFinished;
          }
          else if(!string.IsNullOrEmpty(ps.DatagridViewLogRowMessage)) // message has priority for datagrid
          {
            if(!string.IsNullOrEmpty(ps.DatagridViewLogRowMessage))
            {
              retVal.DataGridLogMessage = ps.DatagridViewLogRowMessage;
            }
            retVal.Result             = ps.Result;
            retVal.DataGridNextRowIsNewRow = ps.ExecutionFinished;
            retVal.TaskExecutionFinished  = ps.ExecutionFinished;
          }
          else if(!string.IsNullOrEmpty(ps.Status))
          {
            if (!string.IsNullOrEmpty(ps.DatagridViewLogRowMessage))
            {
              retVal.DataGridLogMessage = ps.DatagridViewLogRowMessage;
            }
            retVal.Result             = ps.Result;
            retVal.DataGridNextRowIsNewRow = ps.ExecutionFinished;
            retVal.TaskExecutionFinished   = ps.ExecutionFinished;
          }
          else
          {
            // With no error, log message or status, DataGridNextRowIsNewRow is cleared from its
            // default of true.
            retVal.DataGridNextRowIsNewRow = false;
            retVal.TaskExecutionFinished  = ps.ExecutionFinished;
          }

          // A failed report that carries a log message lowers the report to Warning and records
          // the message; with no report, neither happens.
          if(!ps.Result && ps.DatagridViewLogRowMessage != null && _report != null)
          {
            _report.Status = XmlReportStatus.Warning;
            ErrorMessages.Add(ps.DatagridViewLogRowMessage);
          }

          // The return skips the WorkProgress handling below, but the finally block still runs and
          // counts a failure.
          return;
        }

        // A null user state makes workProgress null, and the next line then throws
        // NullReferenceException; that exception is rethrown after the finally block raises the
        // event.
        WorkProgress workProgress = (WorkProgress)e.UserState;

        if(workProgress.Task != null)
        {
          retVal.CurrentTaskName = string.IsNullOrEmpty(workProgress.Task.ProgramName) ? workProgress.Task.Name : workProgress.Task.ProgramName + " " + workProgress.Task.Name;
          retVal.Task            = workProgress.Task;
          retVal.TaskCount       = _report?.XmlReportTask.Length ?? 0;
          retVal.CurrentStatusParallelProcessing = retVal.CurrentTaskName;
        }

        switch(workProgress.ProgressState)
        {
          case WorkState.CalculatingObjects:
            retVal.CurrentStatus = Strings.CalculatingObjectCount;
            if(!string.IsNullOrEmpty(retVal.ItemCount))
            {
              retVal.ItemCount = Strings.ItemCountIsBeingCalculating;
            }
            break;
          case WorkState.CancellationPending: 
            retVal.CurrentStatusParallelProcessing = Strings.CancellationPending;
            retVal.CurrentStatus                   = Strings.CancellationPending;
            break;
          // StartTime is restamped so that the report start reflects when the worker actually
          // began.
          case WorkState.WorkStarted:
            retVal.CurrentStatus = Strings.Start;
            if(_report != null)
            {
              _report.StartTime = DateTime.Now.ToString();
            }
            
            if (_isSolidErase)
            {
              retVal.DataGridLogMessage  = string.Format(Strings.StartingWorkWithMethod, Strings.Method_SolidErase);
            }
            else
            {
              retVal.DataGridLogMessage  = string.Format(Strings.StartingWorkWithMethod, new Constants.TMethod(_engineMethod).ToString());
            }
            
            retVal.TaskExecutionFinished = true;
            retVal.Result                = true;
            break;
          case WorkState.NewTask:
            retVal.ItemCount             = string.Empty;
            retVal.CurrentStatus         = workProgress?.Task?.Name;
            retVal.DataGridLogMessage    = Strings.StartingNewTask + ": " + retVal.CurrentTaskName;
            retVal.DataGridStatusMessage = retVal.CurrentTaskName;
            retVal.TaskExecutionFinished = true;
            retVal.Result                = true;
            break;
          case WorkState.CalculatingTimeStarted:
            retVal.Result = true;
            retVal.CurrentStatus = Strings.CalculatingRemainingTime;
            retVal.TimeLeft = Strings.CalculatingRemainingTime;
            break;
          case WorkState.CalculatingTime:
            retVal.Result = true;
            // ps is always null on this path, so the status is only the CalculatingRemainingTime
            // text.
            retVal.CurrentStatus = Strings.CalculatingRemainingTime + ps?.Itemcount;
            retVal.TimeLeft = Strings.CalculatingRemainingTime;
            break;
          case WorkState.CalculatingTimeFinished:
            retVal.Result = true;
            break;
          // A stop request takes precedence over errors. Otherwise, an ErrorCountWhenFinished of 3
          // produces TaskFinishedWithErrors formatted with the task name and 3, and 0 produces
          // TaskFinishedSuccessfully.
          case WorkState.TaskFinished:
            if(MessageChannel.StopProcessingRequested)
            {
              retVal.Result        = false;
              retVal.CurrentStatus = Strings.TasksWereAborted;
              retVal.CurrentStatusParallelProcessing = Strings.TasksWereAborted;
            }
            else if(workProgress.ErrorCountWhenFinished > 0)
            {
              retVal.Result        = false;
              retVal.CurrentStatus = string.Format(Strings.TaskFinishedWithErrors, workProgress?.Task?.Name, workProgress?.ErrorCountWhenFinished);
              retVal.CurrentStatusParallelProcessing = retVal.CurrentStatus;
            }
            else
            {
              retVal.Result        = true;
              retVal.CurrentStatus = string.Format(Strings.TaskFinishedSuccessfully, workProgress?.Task?.Name);
              retVal.CurrentStatusParallelProcessing = retVal.CurrentStatus;
            }
            retVal.DataGridLogMessage    = retVal.CurrentStatus;
            retVal.TaskExecutionFinished = true;
            break;
          // Runs only when a report exists; Result false there also adds one to _errorCount in the
          // finally block.
          case WorkState.ObjectsAreMissing:
            if(_report != null)
            {
              _report.Status = XmlReportStatus.Warning;
              retVal.DataGridLogMessage = Strings.SelectedObjectsMissing;
              retVal.Result             = false;
              _report.InsertNewReportTaskObject(Strings.SelectedObjectsMissing, string.Empty, false);
            }
            break;
        }
      }
      catch(Exception)
      {
        throw;
      }
      finally
      {
        // TaskFinished reports never increment _errorCount, even when Result is false. Every other
        // report with Result false adds one.
        if(e.UserState is WorkProgress progress && progress.ProgressState == WorkState.TaskFinished)
        {
          InvokeEngineProgressMessage(retVal);
        }
        else
        {
          if(!retVal.Result)
          {
            _errorCount++;
          }
          InvokeEngineProgressMessage(retVal);
        }
      }
    }

    /// <summary>
    /// Cancels operations
    /// </summary>
    /// <param name="immediateStopAllTasks">
    /// If true the parallel tasks will be immediately stopped.
    /// If false the tasks will be processed until their end.
    /// </param>
    private void Cancel(bool immediateStopAllTasks)
    {
      // Both flags are set first so that processors and DoWork's loop see the stop. On a repeated
      // call, the early return still leaves ImmediateStopRequested updated. The
      // CancellationPending report is posted before CancelAsync, which only marks the worker; the
      // worker stops at its next loop check.
      MessageChannel.ImmediateStopRequested = immediateStopAllTasks;
      MessageChannel.StopProcessingRequested = true;
      if (bgWorker != null)
      {
        if(bgWorker.CancellationPending)
        {
          return;
        }
        bgWorker.ReportProgress(0, new WorkProgress(WorkState.CancellationPending));
        bgWorker.CancelAsync();
      }
      else
      {
        SendEngineCanceled();
      }
    }

    /// <summary>
    /// The public entry point; it forwards to the shared instance.
    /// </summary>
    public static void CancelOperation(bool immediateStopAllTasks)
    {
      Instance.Cancel(immediateStopAllTasks);
    }

    /// <summary>
    /// Runs after DoWork ends. An exception from DoWork is written to the error report, yet the
    /// finished path is still taken unless the run was cancelled or a stop was requested. Temp
    /// folders are removed on both paths.
    /// </summary>
    private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      // fortress compability
      if(!Equals(Thread.CurrentThread.CurrentUICulture, CurrentCulture))
      {
        Thread.CurrentThread.CurrentUICulture = CurrentCulture;
      }

      if(e.Error != null)
      {
        ErrorReport.Write(e.Error, "Controller", false, true);
      }

      if(e is { Cancelled: true } || MessageChannel.StopProcessingRequested)
      {
        CleanTempFiles();  
        SendEngineCanceled();
      }
      else
      {
        CleanTempFiles();
        SendEngineFinishedSuccessfully();
      }
    }

    /// <summary>
    /// Deletes, recursively, each top-level "OOSERUBBERC*" folder in every drive root. A failure on
    /// a drive, for example a drive that is not ready, is logged and ends the work on that drive
    /// only, so the remaining drives are still scanned.
    /// </summary>
    private void CleanTempFiles()
    {
      foreach (var drive in DriveInfo.GetDrives())
      {
        try
        {
          foreach (var tempfolder in Directory.GetDirectories(drive.RootDirectory.ToString(), "OOSERUBBERC*", SearchOption.TopDirectoryOnly))
          {
            Directory.Delete(tempfolder,true);
          }
        }
        catch (Exception ex)
        {
          Helper.LogException(ex);
        }
      }
    }

    /// <summary>
    /// Totals the deleted objects across all report tasks. For example, tasks with 3 and 2 deleted
    /// objects give an ItemCount of "5"; objects with an empty size are counted but add no bytes.
    /// SaveReport may raise its own message on the same retVal before the final texts overwrite it,
    /// and SavedReportPath carries through to both final events.
    /// </summary>
    private void SendEngineFinishedSuccessfully()
    {
      var retVal = new EngineProgressEventArgs.EngineProgress();

      AllTasksFinished = true;
      if(_report != null)
      {
        _report.EndTime = DateTime.Now.ToString();
      }

      if(_report != null)
      {
        // ReportStatusTranslations must contain the report's current status, or the indexer
        // throws.
        retVal.CurrentStatus = Strings.AllTasksCompleted + " (" + XmlReport.ReportStatusTranslations[_report.Status] + ")";
      }

      int  deletedObjectCount = 0;
      long deletedBytes       = 0;
      if(_report?.XmlReportTask != null)
      {
        foreach(var reportTask in _report.XmlReportTask)
        {
          if(reportTask.XmlReportDeletedObject == null)
          {
            continue;
          }
          deletedObjectCount += reportTask.XmlReportDeletedObject.Length;
          foreach(var deletedObject in reportTask.XmlReportDeletedObject)
          {
            if(!string.IsNullOrEmpty(deletedObject.ObjectSize))
            {
              deletedBytes += Helper.ConvertToBytes(deletedObject.ObjectSize);
            }
          }
        }
      }

      retVal.ItemCount         = deletedObjectCount.ToString();
      retVal.Pass              = _report?.DeleteMethod;
      retVal.DataAmount        = Helper.GetReadableFileSize(deletedBytes);
      retVal.ProgressInPercent = 0;

      SetThreadExecutionState(NativeTypes.EXECUTION_STATE.ES_CONTINUOUS);

      SaveReport(retVal);
      retVal.DataGridLogMessage = Strings.AllTasksCompleted;
      retVal.Result             = true;
      retVal.TaskExecutionFinished = true;

      InvokeEngineProgressMessage(retVal);
      SendEngineFinished(retVal);
    }

    /// <summary>
    /// Does nothing unless auto-save was requested for the run. Otherwise it raises an extra
    /// EngineProgressMessage reporting success or failure. A failure sets Result to false on
    /// retVal, but it does not change _errorCount, since only ProgressChanged counts failures.
    /// </summary>
    private static void SaveReport(EngineProgressEventArgs.EngineProgress retVal)
    {
      if (!_autoSaveReportAfterExecution)
      {
        return;
      }

      retVal.DataGridLogMessage = Strings.ReportWasAutomaticallySaved;
      retVal.TaskExecutionFinished = true;
      retVal.Result             = true;
      try
      {
        // SaveReport(string) returns an empty string instead of throwing when it fails, so an empty
        // path is reported as a failure unless fortress mode has no reports folder set.
        retVal.SavedReportPath = SaveReport(_saveReportFolder);
        if (string.IsNullOrEmpty(retVal.SavedReportPath) &&
            !(SharedConfig.IsFortressMode && SharedConfig.UserSettings.ReportsFolder == String.Empty))
        {
          retVal.Result             = false;
          retVal.DataGridLogMessage = Strings.ReportCannotWriteToGivenPath;
        }
      }
      catch (Exception ex)
      {
        retVal.Result             = false;

        retVal.DataGridLogMessage = Strings.ReportCannotWriteToGivenPath;
        retVal.TaskExecutionFinished = true;
        Helper.LogException(ex);
      }
      InvokeEngineProgressMessage(retVal);
    }

    // executed when cancelled
    private void SendEngineCanceled()
    {
      // The status is set to Aborted before SaveReport, so a saved report records the
      // cancellation. The final message still carries Result true.
      var retVal = new EngineProgressEventArgs.EngineProgress();

      AllTasksFinished = true;
      if(_report != null)
      {
        _report.EndTime = DateTime.Now.ToString();
      }

      retVal.CurrentStatus             = Strings.CancelledByUser;

      if(_report != null)
      {
        _report.Status = XmlReportStatus.Aborted;
      }

      retVal.ProgressInPercent = 0;

      SetThreadExecutionState(NativeTypes.EXECUTION_STATE.ES_CONTINUOUS);

      SaveReport(retVal);

      retVal.DataGridLogMessage     = Strings.CancelledByUser;
      retVal.TaskExecutionFinished  = true;
      retVal.Result                 = true;

      InvokeEngineProgressMessage(retVal);
      SendEngineFinished(retVal);
    }
		
    /// <summary>
    /// Returns an empty string when there is no report, when fortress mode has no reports folder,
    /// or when saving throws; otherwise it returns the value from XmlReport.ToFileSystem. _report
    /// lives until the next Start, so the report can be saved again after a run.
    /// </summary>
    public static string SaveReport(string path)
    {
      if(_report == null)
      {
        return string.Empty;
      }

      try
      {
        // do not save report if no content
        if (SharedConfig.IsFortressMode && SharedConfig.UserSettings.ReportsFolder == String.Empty)
        {
          return string.Empty;
        }
        // save it
        return XmlReport.ToFileSystem(_report, path);
      }
      catch(Exception ex)
      {
        Helper.LogException(ex);
        return string.Empty;
      }
    }

    protected override void Dispose(bool disposing)
    {
      if(disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Progress reporting and cancellation support are enabled here; without them, ReportProgress
    /// and CancelAsync would throw InvalidOperationException.
    /// </summary>
    private void InitializeComponent()
    {
      this.bgWorker = new BackgroundWorker();
       
      this.bgWorker.WorkerReportsProgress      = true;
      this.bgWorker.WorkerSupportsCancellation = true;
      this.bgWorker.DoWork                    += this.backgroundWorker1_DoWork;
      this.bgWorker.RunWorkerCompleted        += this.backgroundWorker1_RunWorkerCompleted;
      this.bgWorker.ProgressChanged           += this.backgroundWorker1_ProgressChanged;
    }
  }
}
