using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Tasks;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using MelsaRa.SafeErase.Function.Browser.WebCache;
using MelsaRa.SafeErase.Function.Utilities;
using Strings = MelsaRa.SafeErase.Resources.Properties.Strings;

namespace MelsaRa.SafeErase.Function.Orchestration.Commands
{
  [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
  [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
  internal class FileFoldersWiping
  {
    private static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;
    private static bool _analyseOnly;
    private static bool _stopProcessingSent;
    /// <remarks>
    /// True, if a per object error message has been reported. In that case, a failed erase request needs no further
    ///  report.
    /// </remarks>
    private static bool _itemErrorReported;
    private static string _cachedObjectName;
    private static BaseTask _task;
    private static List<string> lockingProcesses;
    /// <remarks>JET error returned, if the Web Cache database WebCacheV01.dat is locked.</remarks>
    private const int JetErrFileAccessDenied = -1032;

    internal static event EventHandler<ExecutionEventArgs> FileFoldersWipingChangedState;

    internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

    /// <remarks>
    /// Erases a single path with the standard method.
    /// </remarks>
    internal static bool SecureDeleteFile(string path)
    {
      try
      {
        EraseMethod method = SharedConfig.UserSettings.StdMethod;
        // Sets the shared list callback, so the progress of this erase is also reported through
        // DelFileCallback.
        ServiceInterface._listCallback = DelFileCallback;
        return ServiceInterface.RunList(path, method, false);
      }
      catch(Exception e)
      {
        Helper.LogException(e);
        throw;
      }
    }

    /// <remarks>
    /// Do not start a new thread here, as this will change CurrentThread.Principal.Identity
    /// </remarks>
    internal static void StartProcessing(EraseMethod method, bool analyzeOnly, string[] filesFolders, BaseTask taskToDo)
    {
      Thread.CurrentThread.CurrentUICulture = CurrentCulture;
      _task = taskToDo;
      _analyseOnly = analyzeOnly;
      // The run state is kept in static fields and reset here, so two runs must not overlap.
      _cachedObjectName = string.Empty;
      _stopProcessingSent = false;
      _itemErrorReported = false;

      // An empty list runs no erase and reports no request failure. The web cache steps below
      // still run.
      if(filesFolders.Length > 0)
      {
        ServiceInterface._listCallback = DelFileCallback;

        bool followLinks = ShouldFollowLinks(taskToDo, SharedConfig.UserSettings.FollowLinksInFolders);
        bool secureDeleteListSuccess = true;

        if(!analyzeOnly && taskToDo is DeletePicturePreviewCacheTask)
        {
          CreateExplorerRestart(taskToDo).Erase(filesFolders, CanAskUser, () =>
            {
              secureDeleteListSuccess = ServiceInterface.RunList(filesFolders, method, analyzeOnly, followLinks);
            });
        }
        else
        {
          secureDeleteListSuccess = ServiceInterface.RunList(filesFolders, method, analyzeOnly, followLinks);
        }

        // A failed request is reported only if no per-object error was reported and no stop was
        // requested, so one failure is never reported twice.
        if(!secureDeleteListSuccess && MustReportRequestFailure(_itemErrorReported, MessageChannel.StopProcessingRequested))
        {
          ReportRequestFailure(taskToDo);
        }
      }

      // The web cache and Internet Explorer cleanup run only for a real erase, and independently
      // of whether the file list succeeded.
      if(!analyzeOnly)
      {
        // Internet Explorer History
        if(taskToDo.Id == new Guid("{F2451503-CF67-401c-B6EB-1B933781939A}"))
        {
          DeleteFromWebCache(taskToDo, "history");
          IEHelper.CleanUpIEBrowsingHistory();
        }

        // Internet Explorer download history
        if(taskToDo.Id == new Guid("{452BA196-319E-4AE4-BB10-CB1118838062}"))
        {
          IEHelper.CleanUpIEDownloads();
        }

        // Internet Explorer passwords & form data
        if(taskToDo.Id == new Guid("{de666b05-ed4b-4bea-a16a-50b3b6a3adc3}"))
        {
          IEHelper.CleanUpIEPasswords(false);
          IEHelper.CleanUpIEFormData();
        }

        // Internet Explorer cookies
        if(taskToDo.Id == new Guid("{512FFC26-3417-496a-9D04-9E7BCD20DE09}"))
        {
          DeleteFromWebCache(taskToDo, "cookies");
          IEHelper.CleanUpIECookies();
        }

        // Internet Explorer temporary files
        if(taskToDo.Id == new Guid("{CE1A1A48-1109-4852-9B63-D1BE6AE07DF9}"))
        {
          DeleteFromWebCache(taskToDo, "cache");
          IEHelper.CleanUpIETempFiles();
        }
      }
    }

    /// <remarks>
    /// True, if a message box can be shown to the interactive user.
    /// </remarks>
    private static bool CanAskUser
    {
      get
      {
        return !CommandLineArgs.StartInSilentMode && MessageChannel.QuestionEventListenersExist;
      }
    }


    /// <remarks>
    /// Deletes the entries of a data type from the Web Cache database WebCacheV01.dat. If the database is locked, the
    ///  locking processes are reported.
    /// </remarks>
    private static void DeleteFromWebCache(BaseTask taskToDo, string dataType)
    {
      string filePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
        @"\Microsoft\Windows\WebCache\WebCacheV01.dat";

      int eseDeleteFromWebCacheReturnValue = ServiceInterface.DelFromWebcacheV01(filePath, dataType);
      ServiceInterface.WriteToLog($"WebCache {dataType}: result {eseDeleteFromWebCacheReturnValue}");

      (bool success, string resultText) = WebCacheOutcome(
        eseDeleteFromWebCacheReturnValue, () => ServiceInterface.WhoIsLocking(filePath).ToList());
      bool webCacheDbNotLocked = success;
      string eseResultText = resultText;

      InsertItemsIntoReport?.Invoke(null, new InsertItemsIntoReportEventArgs(filePath, 0, eseResultText));

      FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo)
      {
        Result = webCacheDbNotLocked,
        ObjectName = filePath,
        DatagridViewLogRowMessage = webCacheDbNotLocked ? string.Format(CultureInfo.CurrentCulture,
          Strings.DeletingObject, filePath) : filePath + " " + eseResultText,
        ErrMsg = webCacheDbNotLocked ? null : eseResultText
      });
    }

    /// <remarks>
    /// Maps the result of deleting a data type from WebCacheV01.dat to a success flag and a result text.
    /// </remarks>
    [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
    internal static (bool Success, string ResultText) WebCacheOutcome(
      int result, Func<IReadOnlyCollection<string>> lockingProcesses)
    {
      // Both 0 and 2 count as success, with different texts. A locked database names the locking
      // processes. Any other value shows its number in the invariant culture, e.g. 5 gives " (5)".
      switch (result)
      {
        case 0:

          return (true, Strings.WebCache_EntriesErased);

        case 2:

          return (true, Strings.WebCache_EntriesDeleted);

        case JetErrFileAccessDenied:

          return (false, Strings.LockedBy + " " + string.Join("; ", lockingProcesses()));

        default:

          return (false, Strings.DatabaseError + " (" + result.ToString(CultureInfo.InvariantCulture) + ")");
      }
    }

    /// <remarks>
    /// Created for each call, as the messages belong to the given task.
    /// </remarks>
    private static ExplorerRestartForImageCache CreateExplorerRestart(BaseTask task)
    {
      return new ExplorerRestartForImageCache(RestartManager.Instance, ExplorerShell.Instance, () =>
        {
          // A stop request received while the question was shown keeps File Explorer open.
          return AskToRestartExplorer() && !MessageChannel.StopProcessingRequested;
        },
        (message, success) =>
        {
          FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(task)
          {
            Result = success,
            DatagridViewLogRowMessage = message,
            ErrMsg = success ? null : message
          });
        });
    }

    [SuppressMessage("Usage", "CA1806:DoNotIgnoreMethodResults")]
    internal static bool AskToRestartExplorer()
    {
      var questionEventArgs = new MessageChannel.QuestionEventArgs
      {
        QuestionParameters =
        {
          Caption = Strings.RestartFileExplorerCaption,
          MessageText = Strings.RestartFileExplorerQuestion,
          ButtonRightText = Strings.No,
          ButtonRightResult = Strings.No,
          ButtonRightResultChar = Strings.NoAbbreviation[0],
          ButtonMiddleText = Strings.Yes,
          ButtonMiddleResult = Strings.Yes,
          ButtonMiddleResultChar = Strings.YesAbbreviation[0],
          ButtonLeftText = string.Empty,
          ButtonLeftResult = string.Empty,
          MessageIcon = MessageChannel.EIcon.Question,
          DefaultDialogResult = Strings.No
        }
      };

      MessageChannel.SendQuestionEvent(questionEventArgs, true);

      // Any result other than Yes, including the default No, counts as declined.
      return MessageChannel.PressedButtonResult == Strings.Yes;
    }

    /// <remarks>
    /// Returns the error text for a locked file, or null, if no locking process is known.
    /// </remarks>
    internal static string LockedErrorMessage(string path, IReadOnlyCollection<string> lockingProcessNames)
    {
      // A cache file held by File Explorer alone gets the File Explorer text before the empty list
      // is checked. Null lets the caller fall back to the Win32 text.
      if(ExplorerImageCache.IsCacheFile(path) && ExplorerImageCache.IsLockedOnlyByExplorer(lockingProcessNames))
      {
        return Strings.InUseByFileExplorer;
      }

      if(lockingProcessNames.Count == 0)
      {
        return null;
      }

      return Strings.LockedBy + " " + string.Join("; ", lockingProcessNames);
    }

    /// <remarks>
    /// Internal only so that the logic can be tested.
    /// </remarks>
    internal static bool MustReportRequestFailure(bool itemErrorReported, bool stopRequested)
    {
      // A received stop request, or, generally, an already reported per object error message cover the failure already.
      return !itemErrorReported && !stopRequested;
    }

    /// <remarks>
    /// A missing object is not an error, unless the task is a files and folders task.
    /// </remarks>
    internal static bool IsMissingObjectIgnored(BaseTask task, uint win32Error)
    {
      // ERROR_FILE_NOT_FOUND and ERROR_PATH_NOT_FOUND are ignored for every task except
      // DeleteFilesFoldersTask.
      return (!(task is DeleteFilesFoldersTask) && win32Error is (uint)ERROR.ERROR_FILE_NOT_FOUND or (uint)ERROR.ERROR_PATH_NOT_FOUND);
    }

    private static void ReportRequestFailure(BaseTask task)
    {
      ServiceInterface.WriteToLog($"Erase request of task '{task.Name}' failed without a result per object");

      InsertItemsIntoReport?.Invoke(null, new InsertItemsIntoReportEventArgs(task.Name, 0, Strings.EraseRequestFailed));

      FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(task)
      {
        Result = false,
        ExecutionFinished = true,
        ObjectName = task.Name,
        ErrMsg = Strings.EraseRequestFailed,
        DatagridViewLogRowMessage = task.Name + " " + Strings.EraseRequestFailed
      });
    }

    /// <remarks>
    /// Internal only so that the logic can be tested.
    /// </remarks>
    internal static bool ShouldFollowLinks(BaseTask task, bool followLinksInFolders)
    {
      // Only Folders has to deal with the structure inside, and so, only Folders has a setting to follow the links.
      return followLinksInFolders && task is DeleteFilesFoldersTask;
    }

    /// <remarks>
    /// True, if the error only reports that the erase of the object was cancelled after it was partly overwritten.
    /// </remarks>
    internal static bool IsCancelledPartlyOverwritten(ListEraseCallbackData data)
    {
      return data.IsErrorOccurred && data.Win32Error == 0x20000982u;
    }

    internal static bool DelFileCallback(ListEraseCallbackData listEventArgs)
    {
      // The callback re-applies the culture of the run whenever it differs, so the localized texts
      // match those set in StartProcessing.
      if(!Thread.CurrentThread.CurrentUICulture.Equals(CurrentCulture))
      {
        Thread.CurrentThread.CurrentUICulture = CurrentCulture;
      }

      // After a stop request, a callback that only reports a cancelled, partly overwritten object
      // is still processed, so that this object gets its result.
      if(MessageChannel.StopProcessingRequested && !IsCancelledPartlyOverwritten(listEventArgs))
      {
        if(MessageChannel.ImmediateStopRequested)
        {
          return false;
        }
        // A stop without ImmediateStopRequested returns false only on the first callback. Later
        // callbacks are processed normally.
        if(!MessageChannel.ImmediateStopRequested && !_stopProcessingSent)
        {
          _stopProcessingSent = true;
          return false;
        }
      }

      // Checked only after the stop handling, so a cancel check still sees a stop request.
      if(listEventArgs.CheckForCancelOnly)
      {
        return true;
      }

      if(listEventArgs.IsStepChange)
      {
        // Both flags can be set in one step, in which case both events are sent. Afterwards the
        // step still falls through to the handling below.
        if(listEventArgs.ProcessStep.HasFlag(ListEraseProcessingStep.EnumStart))
        {
          var e2 = new ExecutionEventArgs(_task)
          {
            Status = Strings.CalculatingRemainingTime, Result = true
          };
          FileFoldersWipingChangedState?.Invoke(null, e2);
        }

        if(listEventArgs.ProcessStep.HasFlag(ListEraseProcessingStep.EnumComplete))
        {
          var progressArgs2 = new ExecutionEventArgs(_task)
          {
            Status = Strings.DeletingObjects, Result = true
          };
          FileFoldersWipingChangedState?.Invoke(null, progressArgs2);
        }
      }

      var progressArgs = new ExecutionEventArgs(_task)
      {
        Result = !listEventArgs.IsErrorOccurred
      };

      // TimeRemaining is in seconds, e.g. 3725 gives 01:02:05.
      var timeSpan = new TimeSpan(0, 0, 0, listEventArgs.TimeRemaining);
      progressArgs.RemainingTime = Helper.GetFormatedTimeString(timeSpan);

      // Zero current and zero total means that no pass information exists, so the column stays
      // empty.
      if(listEventArgs.PassCurrent == 0 && listEventArgs.PassTotal == 0)
      {
        progressArgs.Pass = string.Empty;
      }
      else
      {
        progressArgs.Pass = string.Format(CultureInfo.CurrentCulture, Strings.NOfM,
          listEventArgs.PassCurrent, listEventArgs.PassTotal);
      }

      if(listEventArgs.ItemCurrent == 0 && listEventArgs.ItemTotal == 0)
      {
        progressArgs.Itemcount = string.Empty;
      }
      else
      {
        // "#,##0" groups thousands, e.g. 1234 gives "1,234" under en-US.
        progressArgs.Itemcount = string.Format(CultureInfo.CurrentCulture, Strings.NOfM,
          listEventArgs.ItemCurrent.ToString("#,##0", CultureInfo.CurrentCulture),
          listEventArgs.ItemTotal.ToString("#,##0", CultureInfo.CurrentCulture));
      }

      progressArgs.ProgressInPercent = listEventArgs.Progress;
      progressArgs.ObjectName = listEventArgs.ItemName;
      progressArgs.Status = Strings.DeletingObjects;
      progressArgs.TotalBytesToDo = listEventArgs.TotalBytesAnalyze;

      // Kept for later Erase steps that arrive without an object name.
      if(!string.IsNullOrEmpty(progressArgs.ObjectName))
      {
        _cachedObjectName = progressArgs.ObjectName;
      }

      // Errors with Win32Error 0 are not handled here and fall through to the steps below.
      if(listEventArgs.IsErrorOccurred && listEventArgs.Win32Error != 0)
      {
        // Set even for an ignored missing object, so that the failed request is not reported again
        // at the end.
        _itemErrorReported = true;

        if(IsMissingObjectIgnored(_task, listEventArgs.Win32Error))
        {
          // An object which is not there does not have to be erased any longer.
          ServiceInterface.WriteToLog("Not found, nothing to erase: " + progressArgs.ObjectName);
          return true;
        }

        progressArgs.ExecutionFinished = true;

        // Both bits of 0x60000000 must be set for the user-defined message.
        if((listEventArgs.Win32Error & ManagedMethods.userDefinedErrorMessageFlag) == ManagedMethods.userDefinedErrorMessageFlag)
        {
          progressArgs.ErrMsg = ManagedMethods.GetUserDefinedErrorMessage(listEventArgs.Win32Error);
        }
        else if (listEventArgs.Win32Error == (uint)ERROR.ERROR_SHARING_VIOLATION)
        {
          // For a locked file, the locking processes are named.
          lockingProcesses = ServiceInterface.WhoIsLocking(progressArgs.ObjectName).ToList();
          progressArgs.ErrMsg = LockedErrorMessage(progressArgs.ObjectName, lockingProcesses)
            ?? ManagedMethods.GetWin32ErrMsg(listEventArgs.Win32Error);
        }
        else
        {
          progressArgs.ErrMsg = ManagedMethods.GetWin32ErrMsg(listEventArgs.Win32Error);
        }

        progressArgs.DatagridViewLogRowMessage = progressArgs.ObjectName + " " + progressArgs.ErrMsg;

        var reportEventArgs1 = new InsertItemsIntoReportEventArgs(progressArgs.ObjectName, listEventArgs.ItemDoneSize, progressArgs.ErrMsg);
        InsertItemsIntoReport?.Invoke(null, reportEventArgs1);

        FileFoldersWipingChangedState?.Invoke(null, progressArgs);

        return true;
      }

      // Errors are handled before this point, so an analysis only reports objects without an
      // error.
      if(listEventArgs.IsItemFound && _analyseOnly)
      {
        var reportEventArgs1 = new InsertItemsIntoReportEventArgs(progressArgs.ObjectName, listEventArgs.ItemDoneSize, Strings.CanSecurelyDeleted);
        InsertItemsIntoReport?.Invoke(null, reportEventArgs1);

        progressArgs.DatagridViewLogRowMessage = string.Format(CultureInfo.CurrentCulture,
          Strings.DeletingObject, progressArgs.ObjectName);

        FileFoldersWipingChangedState?.Invoke(null, progressArgs);

        return true;
      }

      if(listEventArgs.IsItemErase)
      {
        // Documents side only, the Log side is decided by the outcome in IsItemDone
        progressArgs.SuppressFromLog = true;
        progressArgs.DatagridViewLogRowMessage = string.Format(CultureInfo.CurrentCulture,
          Strings.DeletingObject, progressArgs.ObjectName);

        FileFoldersWipingChangedState?.Invoke(null, progressArgs);

        return true;
      }

      // Per object finished event
      if(listEventArgs.IsItemDone)
      {
        progressArgs.ObjectName = EraseOutcomeTexts.ObjectName(progressArgs.ObjectName, listEventArgs.Outcome,
          listEventArgs.LinkTarget);

        var reportEventArgs1 = new InsertItemsIntoReportEventArgs(progressArgs.ObjectName, listEventArgs.ItemDoneSize,
          EraseOutcomeTexts.ReportResult(listEventArgs.Outcome));
        progressArgs.DatagridViewLogRowMessage = EraseOutcomeTexts.LogLine(listEventArgs.Outcome, progressArgs.ObjectName);

        InsertItemsIntoReport?.Invoke(null, reportEventArgs1);

        FileFoldersWipingChangedState?.Invoke(null, progressArgs);
        return true;
      }

      if(listEventArgs.ProcessStep.HasFlag(ListEraseProcessingStep.RunComplete))
      {
        // The end of the run always shows 100 percent and clears the remaining time and the log
        // row.
        progressArgs.ProgressInPercent = 100;
        progressArgs.Result = true;
        progressArgs.RemainingTime = "";
        progressArgs.DatagridViewLogRowMessage = "";

        FileFoldersWipingChangedState?.Invoke(null, progressArgs);

        return true;
      }

      // Per object progress report of the current pass
      if(listEventArgs.ProcessStep.HasFlag(ListEraseProcessingStep.Erase))
      {
        if(string.IsNullOrEmpty(progressArgs.ObjectName))
        {
          progressArgs.ObjectName = _cachedObjectName;
        }

        // Documents side only, the Log side is decided by the outcome in IsItemDone
        progressArgs.SuppressFromLog = true;
        progressArgs.DatagridViewLogRowMessage = string.Format(CultureInfo.CurrentCulture,
          Strings.DeletingObject, progressArgs.ObjectName);

        FileFoldersWipingChangedState?.Invoke(null, progressArgs);

        return true;
      }

      if(listEventArgs.ProcessStep.HasFlag(ListEraseProcessingStep.Enum))
      {
        progressArgs.Status = Strings.CalculatingObjectCount;
        progressArgs.DatagridViewLogRowMessage = string.Empty;

        FileFoldersWipingChangedState?.Invoke(null, progressArgs);

        return true;
      }

      // Unknown steps return true so that the erase continues.
      return true;
    }

  }// End of class FileFoldersWiping
}// End of namespace MelsaRa.SafeErase.Function.Orchestration.Commands
