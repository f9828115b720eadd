/*
 * Securely erases files and folders through ServiceInterface.RunList and turns the progress it
 * reports into two static events: FileFoldersWipingChanged-State for progress and log rows, and
 * InsertItemsIntoReport for report entries. StartProcessing records the task and mode in static
 * fields, registers DelFileCallback as the list callback and runs the list. It then runs extra
 * browser clean-up steps chosen by the task Id. DelFileCallback reads the static fields that
 * StartProcessing set, so calls must not overlap. SecureDeleteFile reuses the same callback for a
 * single path but does not reset those fields.
 */
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace MelsaRa.SafeErase.Function.Orchestration.Commands
{
    internal class FileFoldersWiping
    {
        #region Fields
        /// <summary>
        /// Captured once from SharedConfig when the type initialises. It is reapplied as the UI
        /// culture on the worker thread so resource strings resolve in that language.
        /// </summary>
        private static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;
        /// <summary>
        /// Set by StartProcessing. When true, DelFileCallback turns found items into "can be
        /// deleted" report rows instead of waiting for erase results.
        /// </summary>
        private static bool _analyseOnly;
        /// <summary>
        /// Makes a non-immediate stop request return false from the callback only once per run.
        /// StartProcessing clears it.
        /// </summary>
        private static bool _stopProcessingSent;
        /// <summary>
        /// Last non-empty item name seen by the callback. Erase-step calls that carry no name reuse
        /// it so the log row still names an object.
        /// </summary>
        private static string _cachedObjectName;

        /// <summary>
        /// Task attached to every ExecutionEventArgs the callback raises.
        /// </summary>
        private static BaseTask _task;

        #endregion

        #region Implementation of Events

        /// <summary>
        /// Raised with null as sender for every status, progress, error and completion update.
        /// </summary>
        internal static event EventHandler<ExecutionEventArgs> FileFoldersWipingChangedState;

        /// <summary>
        /// Raised with null as sender once per object outcome: found, deleted, or failed with a
        /// message.
        /// </summary>
        internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

        /// <summary>
        /// Shared by StartProcessing and the callback. Each lock lookup overwrites it before the
        /// names are joined.
        /// </summary>
        static List<string> lockingProcesses;
        #endregion

        #region Public and internal Methods

        /// <summary>
        /// Wipes one path with the user's standard method, never in analyse mode. It returns true
        /// whenever RunList does not throw. Exceptions are logged and rethrown, so callers see the
        /// failure rather than false.
        /// </summary>
        internal static bool SecureDeleteFile(string path)
        {
            try
            {
                EraseMethod method = SharedConfig.UserSettings.StdMethod;

                //Callback-Delegate = function in this class
                ServiceInterface._listCallback = DelFileCallback;

                // DelFileCallback reads _task, _analyseOnly and _cachedObjectName as the last
                // StartProcessing call left them, because this method does not set them.
                ServiceInterface.RunList(path, method, false);
                return true;
            }
            catch (Exception ex)
            {
                Helper.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Runs one wipe job synchronously on the calling thread. First the file/folder list is
        /// erased or analysed, then, only when not analysing, the task-specific browser clean-up
        /// runs.
        /// </summary>
        internal static void StartProcessing(EraseMethod method, bool analyzeOnly, string[] filesFolders, BaseTask taskToDo)
        {
            // Set here as well as in the callback, because the callback may also run on another
            // thread.
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            _task = taskToDo;
            _analyseOnly = analyzeOnly;
            // Per-run state is reset before RunList so that a previous run's stop flag or cached
            // name does not leak into this one.
            _cachedObjectName = string.Empty;
            _stopProcessingSent = false;

            // With an empty array RunList is skipped entirely and no callback events occur. Only
            // the task-specific steps below can then report anything.
            if (filesFolders.Length > 0)
            {
                //Callback-Delegate = function in this class
                ServiceInterface._listCallback = DelFileCallback;

                ServiceInterface.RunList(filesFolders, method, analyzeOnly);
            }

            // In analyse mode nothing below runs, so databases and browser data are left
            // untouched.
            if (!analyzeOnly)
            {
                // This check stands alone, and the branch passes "history". The checks that follow
                // form a separate if/else-if chain, so at most one of them runs in addition.
                if (taskToDo.Id == Guid.Parse("{F2451503-CF67-401c-B6EB-1B933781939A}"))
                {
                    string pathlocalappdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    // The relative path starts with a backslash, so plain concatenation with the
                    // LocalApplicationData folder gives a full file path.
                    string relativePathToDat = @"\Microsoft\Windows\WebCache\WebCacheV01.dat";
                    string datloc = pathlocalappdata + relativePathToDat;
                    int result = ServiceInterface.DelFromWebcacheV01(datloc, "history");
                    // Three outcomes are handled. 0 reports the file as securely deleted. -1032 is
                    // reported with the processes holding the file. Any other value is reported as
                    // a database error. The report item size is 0 in every case.
                    if (result == 0)
                    {
                        InsertItemsIntoReportEventArgs e = new InsertItemsIntoReportEventArgs(datloc, 0, Resources.Properties.Strings.SecurelyDeleted);
                        InsertItemsIntoReport?.Invoke(null, e);
                        FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo) { Result = result == 0, ObjectName = datloc, DatagridViewLogRowMessage = string.Format(Resources.Properties.Strings.DeletingObject, datloc) });
                    }
                    else if (result == -1032)
                    {
                        string lockingProcs = Resources.Properties.Strings.LockedBy + " ";
                        lockingProcesses = ServiceInterface.WhoIsLocking(datloc).ToList();
                        // Each name is appended, and a "; " follows every name once more than one
                        // exists. For example, names A and B give "LockedBy A; B; ", while a
                        // single name A gives "LockedBy A" with no separator.
                        lockingProcesses.ForEach(name => { lockingProcs += name; if (lockingProcesses.Count > 1) { lockingProcs += "; "; } });


                        bool res = result == 0;
                        ServiceInterface.WriteToLog("res ist " + res.ToString());
                        // Result is false here because result is -1032. The joined lock text is
                        // used both as the log row suffix and as ErrMsg.
                        FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo) { Result = res, ObjectName = datloc, DatagridViewLogRowMessage = datloc + " " + lockingProcs, ErrMsg=lockingProcs });

                        InsertItemsIntoReportEventArgs e = new InsertItemsIntoReportEventArgs(datloc, 0, lockingProcs);
                        InsertItemsIntoReport?.Invoke(null, e);
                    }
                    else
                    {
                        InsertItemsIntoReportEventArgs e = new InsertItemsIntoReportEventArgs(datloc, 0, Resources.Properties.Strings.DatabaseError);
                        InsertItemsIntoReport?.Invoke(null, e);
                        FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo) { Result = result == 0, ObjectName = datloc, DatagridViewLogRowMessage = datloc + " " + Resources.Properties.Strings.DatabaseError, ErrMsg= Resources.Properties.Strings.DatabaseError });
                    }
                    // Runs whatever DelFromWebcacheV01 returned, so the browser-side clean-up
                    // still happens after a lock or database error.
                    Browser.WebCache.IEHelper.CleanUpIEBrowsingHistory();


                }

                // Exactly one of these Id checks can match. A task whose Id matches none of them
                // gets no extra clean-up.
                if (taskToDo.Id == Guid.Parse("{452BA196-319E-4AE4-BB10-CB1118838062}"))
                {
                    Browser.WebCache.IEHelper.CleanUpIEDownloads();
                }
                else if (taskToDo.Id == Guid.Parse("{de666b05-ed4b-4bea-a16a-50b3b6a3adc3}"))
                {
                    // Passwords and form data are cleared together for this task Id.
                    Browser.WebCache.IEHelper.CleanUpIEPasswords(false);
                    Browser.WebCache.IEHelper.CleanUpIEFormData();
                }
                else if (taskToDo.Id == Guid.Parse("{512FFC26-3417-496a-9D04-9E7BCD20DE09}"))
                {
                    // Same pattern as the "history" branch, but the "cookies" entries are removed
                    // from the same database file and the raw result code is also logged.
                    string pathlocalappdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string relativePathToDat = @"\Microsoft\Windows\WebCache\WebCacheV01.dat";
                    string datloc = string.Format("{0}{1}", pathlocalappdata, relativePathToDat);
                    int result = ServiceInterface.DelFromWebcacheV01(datloc, "cookies");
                    ServiceInterface.WriteToLog("result ist " + result.ToString());
                    if (result == 0)
                    {
                        InsertItemsIntoReportEventArgs e = new InsertItemsIntoReportEventArgs(datloc, 0, Resources.Properties.Strings.SecurelyDeleted);
                        InsertItemsIntoReport?.Invoke(null, e);
                        FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo) { Result = result == 0, ObjectName = datloc, DatagridViewLogRowMessage = string.Format(Resources.Properties.Strings.DeletingObject, datloc) });
                    }
                    else if (result == -1032)
                    {
                        string lockingProcs = Resources.Properties.Strings.LockedBy + " ";
                        lockingProcesses = ServiceInterface.WhoIsLocking(datloc).ToList();
                        lockingProcesses.ForEach(name => { lockingProcs += name; if (lockingProcesses.Count > 1) { lockingProcs += "; "; } });

                        FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo) { Result = result == 0, ObjectName = datloc, DatagridViewLogRowMessage = datloc + " " + lockingProcs, ErrMsg=lockingProcs });
                        InsertItemsIntoReportEventArgs e = new InsertItemsIntoReportEventArgs(datloc, 0, lockingProcs);
                        InsertItemsIntoReport?.Invoke(null, e);
                    }
                    else
                    {
                        InsertItemsIntoReportEventArgs e = new InsertItemsIntoReportEventArgs(datloc, 0, Resources.Properties.Strings.DatabaseError);
                        InsertItemsIntoReport?.Invoke(null, e);
                        FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo) { Result = result == 0, ObjectName = datloc, DatagridViewLogRowMessage = datloc + " " + Resources.Properties.Strings.DatabaseError, ErrMsg = Resources.Properties.Strings.DatabaseError });
                    }
                    // Cookie clean-up runs after the database step regardless of its result.
                    Browser.WebCache.IEHelper.CleanUpIECookies();
                }
                else if (taskToDo.Id == Guid.Parse("{CE1A1A48-1109-4852-9B63-D1BE6AE07DF9}"))
                {
                    // Same pattern again, removing the "cache" entries from the database before
                    // the temporary files are cleaned up.
                    string pathlocalappdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string relativePathToDat = @"\Microsoft\Windows\WebCache\WebCacheV01.dat";
                    string datloc = string.Format("{0}{1}", pathlocalappdata, relativePathToDat);
                    int result = ServiceInterface.DelFromWebcacheV01(datloc, "cache");
                    if (result == 0)
                    {
                        InsertItemsIntoReportEventArgs e = new InsertItemsIntoReportEventArgs(datloc, 0, Resources.Properties.Strings.SecurelyDeleted);
                        InsertItemsIntoReport?.Invoke(null, e);
                        FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo) { Result = result == 0, ObjectName = datloc, DatagridViewLogRowMessage = string.Format(Resources.Properties.Strings.DeletingObject, datloc) });
                    }
                    else if (result == -1032)
                    {
                        string lockingProcs = Resources.Properties.Strings.LockedBy + " ";
                        lockingProcesses = ServiceInterface.WhoIsLocking(datloc).ToList();
                        lockingProcesses.ForEach(name => { lockingProcs += name; if (lockingProcesses.Count > 1) { lockingProcs += "; "; } });

                        FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo) { Result = result == 0, ObjectName = datloc, DatagridViewLogRowMessage = datloc + " " + lockingProcs, ErrMsg=lockingProcs });
                        InsertItemsIntoReportEventArgs e = new InsertItemsIntoReportEventArgs(datloc, 0, lockingProcs);
                        InsertItemsIntoReport?.Invoke(null, e);
                    }
                    else
                    {
                        InsertItemsIntoReportEventArgs e = new InsertItemsIntoReportEventArgs(datloc, 0, Resources.Properties.Strings.DatabaseError);
                        InsertItemsIntoReport?.Invoke(null, e);
                        FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo) { Result = result == 0, ObjectName = datloc, DatagridViewLogRowMessage = datloc + " " + Resources.Properties.Strings.DatabaseError, ErrMsg = Resources.Properties.Strings.DatabaseError });
                    }
                    Browser.WebCache.IEHelper.CleanUpIETempFiles();
                }
            }

        }

        #endregion

        /// <summary>
        /// Called by the service for every step of a list run. It returns false only to pass on a
        /// stop request; every other path returns true. At most one progress event is raised per
        /// call from the main branches, and start/complete step changes can add one status event
        /// first.
        /// </summary>
        private static bool DelFileCallback(ListEraseCallbackData listEventArgs)
        {
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture) { Thread.CurrentThread.CurrentUICulture = CurrentCulture; }

            // An immediate stop returns false on every call. A normal stop returns false on the
            // first call only; later calls carry on as usual, because _stopProcessingSent is then
            // true.
            if (MessageChannel.StopProcessingRequested)
            {
                if (MessageChannel.ImmediateStopRequested)
                {
                    return false;
                }
                if (!MessageChannel.ImmediateStopRequested && !_stopProcessingSent)
                {//komm nur einmal hierher aber lass den rest weiter laufen
                    _stopProcessingSent = true;
                    return false;
                }
            }

            // A pure cancel probe has nothing to report, so it ends here after the stop checks.
            if (listEventArgs.CheckForCancelOnly == true) { return true; }

            // These step events only change the status text. Execution then falls through so the
            // same call also produces a normal progress event.
            if (listEventArgs.IsStepChange == true)
            {
                if (listEventArgs.ProcessStep.HasFlag(ListEraseProcessingStep.EnumStart))
                {
                    ExecutionEventArgs myProgressStep = new ExecutionEventArgs(_task)
                    {
                        Status = Resources.Properties.Strings.CalculatingRemainingTime,
                        Result = true
                    };
                    FileFoldersWipingChangedState?.Invoke(null, myProgressStep);
                }
                if (listEventArgs.ProcessStep.HasFlag(ListEraseProcessingStep.EnumComplete))
                {
                    ExecutionEventArgs myProgressStep = new ExecutionEventArgs(_task)
                    {
                        Status = Resources.Properties.Strings.DeletingObjects,
                        Result = true
                    };
                    FileFoldersWipingChangedState?.Invoke(null, myProgressStep);
                }

            }

            ExecutionEventArgs myProgress = new ExecutionEventArgs(_task) { Result = !listEventArgs.IsErrorOccurred };
            // TimeRemaining is taken as seconds. For example, 125 becomes 00:02:05 before Helper
            // formats it.
            TimeSpan ts = new TimeSpan(0, 0, 0, listEventArgs.TimeRemaining);
            myProgress.RemainingTime = Helper.GetFormatedTimeString(ts);
            // A 0 of 0 counter means "not known yet" and is shown blank instead of "0 of 0".
            if (listEventArgs.PassCurrent == 0 && listEventArgs.PassTotal == 0)
            {
                myProgress.Pass = string.Empty;
            }

            else { myProgress.Pass = string.Format(Resources.Properties.Strings.NOfM, listEventArgs.PassCurrent, listEventArgs.PassTotal); }
            // Counts get group separators. For example, 12345 of 100000 shows as "12,345 of
            // 100,000" under an English culture.
            if (listEventArgs.ItemCurrent == 0 && listEventArgs.ItemTotal == 0) { myProgress.Itemcount = string.Empty; }
            else { myProgress.Itemcount = string.Format(Resources.Properties.Strings.NOfM, listEventArgs.ItemCurrent.ToString("#,##0"), listEventArgs.ItemTotal.ToString("#,##0")); }

            myProgress.ProgressInPercent = listEventArgs.Progress;
            myProgress.ObjectName = listEventArgs.ItemName;
            myProgress.Status = Resources.Properties.Strings.DeletingObjects;
            myProgress.TotalBytesToDo = listEventArgs.TotalBytesAnalyze;

            // Only non-empty names update the cache, so a later nameless call keeps showing the
            // last real object.
            if (string.IsNullOrEmpty(myProgress.ObjectName) == false) { _cachedObjectName = myProgress.ObjectName; }
            // An error flag with code 0 is not treated as an error and falls through to the other
            // branches. A real error finishes this item with a report row and an event.
            if (listEventArgs.IsErrorOccurred && listEventArgs.Win32Error != 0)
            {

                myProgress.ExecutionFinished = true;
                // Codes with both 0x40000000 and 0x20000000 set are looked up as user-defined
                // messages rather than Win32 messages.
                if ((listEventArgs.Win32Error & 0x60000000) == 0x60000000) //userdefined error
                {
                    myProgress.ErrMsg = ManagedMethods.GetUserDefinedErrorMessage(listEventArgs.Win32Error);
                }
                else if (listEventArgs.Win32Error == 0x20)
                {
                    // For code 0x20 the message lists the locking processes, built the same way as
                    // in StartProcessing.
                    myProgress.ErrMsg = Resources.Properties.Strings.LockedBy + " ";
                    lockingProcesses = ServiceInterface.WhoIsLocking(myProgress.ObjectName).ToList();
                    lockingProcesses.ForEach(name => { myProgress.ErrMsg += name; if (lockingProcesses.Count > 1) { myProgress.ErrMsg += "; "; } });
                    // If no locking process was found, the text is still just the prefix. In that
                    // case the plain Win32 message is used instead.
                    if (myProgress.ErrMsg == Resources.Properties.Strings.LockedBy + " ") { myProgress.ErrMsg = ManagedMethods.GetWin32ErrMsg(listEventArgs.Win32Error); }
                }
                else
                {
                    myProgress.ErrMsg = ManagedMethods.GetWin32ErrMsg(listEventArgs.Win32Error);
                }
                myProgress.DatagridViewLogRowMessage = myProgress.ObjectName + " " + myProgress.ErrMsg;

                InsertItemsIntoReportEventArgs e = new InsertItemsIntoReportEventArgs(myProgress.ObjectName, listEventArgs.ItemDoneSize, myProgress.ErrMsg);
                InsertItemsIntoReport?.Invoke(null, e);
                FileFoldersWipingChangedState?.Invoke(null, myProgress);
                return true;
            }

            // In analyse mode every found item becomes a report row marked as deletable, and
            // nothing is erased.
            if (listEventArgs.IsItemFound == true && _analyseOnly == true)
            {
                InsertItemsIntoReportEventArgs e = new InsertItemsIntoReportEventArgs(myProgress.ObjectName, listEventArgs.ItemDoneSize, Resources.Properties.Strings.CanSecurelyDeleted);
                InsertItemsIntoReport?.Invoke(null, e);
                myProgress.DatagridViewLogRowMessage = string.Format(Resources.Properties.Strings.DeletingObject, myProgress.ObjectName);
                FileFoldersWipingChangedState?.Invoke(null, myProgress);
                return true;
            }
            // Erase-in-progress updates move the progress bar but are kept out of the log, because
            // the completed item gets its own row below.
            if (listEventArgs.IsItemErase == true)
            {
                myProgress.SuppressFromLog = true;
                myProgress.DatagridViewLogRowMessage = string.Format(Resources.Properties.Strings.DeletingObject, myProgress.ObjectName);
                FileFoldersWipingChangedState?.Invoke(null, myProgress);
                return true;
            }
            // A finished item produces both a "securely deleted" report row with its size and a
            // log row.
            if (listEventArgs.IsItemDone == true)
            {
                InsertItemsIntoReportEventArgs e = new InsertItemsIntoReportEventArgs(myProgress.ObjectName, listEventArgs.ItemDoneSize, Resources.Properties.Strings.SecurelyDeleted);
                myProgress.DatagridViewLogRowMessage = string.Format(Resources.Properties.Strings.DeletedObject, myProgress.ObjectName);
                InsertItemsIntoReport?.Invoke(null, e);
                FileFoldersWipingChangedState?.Invoke(null, myProgress);
                return true;
            }


            // RunComplete forces 100 percent and clears the time and log row, whatever the service
            // reported.
            if (listEventArgs.ProcessStep.HasFlag(ListEraseProcessingStep.RunComplete) == true)
            {
                myProgress.ProgressInPercent = 100;
                myProgress.Result = true;
                myProgress.RemainingTime = "";
                myProgress.DatagridViewLogRowMessage = "";
                FileFoldersWipingChangedState?.Invoke(null, myProgress);
                return true;
            }

            if (listEventArgs.ProcessStep.HasFlag(ListEraseProcessingStep.Erase) == true)
            {
                // Erase steps may come without an item name. The cached name keeps the "deleting"
                // text meaningful.
                if (string.IsNullOrEmpty(myProgress.ObjectName)) { myProgress.ObjectName = _cachedObjectName; }
                myProgress.SuppressFromLog = true;
                myProgress.DatagridViewLogRowMessage = string.Format(Resources.Properties.Strings.DeletingObject, myProgress.ObjectName);
                FileFoldersWipingChangedState?.Invoke(null, myProgress);
                return true;
            }
            // During enumeration the status switches to counting objects and no log row is
            // written.
            if (listEventArgs.ProcessStep.HasFlag(ListEraseProcessingStep.Enum))
            {
                myProgress.Status = Resources.Properties.Strings.CalculatingObjectCount;
                myProgress.DatagridViewLogRowMessage = string.Empty;
                FileFoldersWipingChangedState?.Invoke(null, myProgress);
                return true;
            }
            // Calls matching none of the cases above raise no progress event.
            return true;

        }
    }
}
