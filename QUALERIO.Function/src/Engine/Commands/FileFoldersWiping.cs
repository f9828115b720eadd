/*
 * Securely wipes files and folders through ServiceInterface and reports progress and results
 * through two static events. SecureDeleteFile and StartProcessing each assign DelFileCallback as
 * ServiceInterface's list callback before calling RunList. DelFileCallback turns each
 * ListEventArgs it receives into ExecutionEventArgs for FileFoldersWipingChangedState and into
 * report rows for InsertItemsIntoReport. All state is static, and StartProcessing sets _task,
 * _analyseOnly, _cachedObjectName and _stopProcessingSent before RunList because the callback
 * reads them. After the list run, and only when not analysing, StartProcessing compares the task
 * Id with fixed GUIDs to clear web cache records and to call IEHelper cleanups.
 */
using FunctionCore;
using FunctionCore.Database.Functions;
using FunctionCore.StringResources;
using QUALERIO.Function.Properties;
using MelsaRa.SafeErase.FunctionNative;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;
using static MelsaRa.SafeErase.FunctionNative.NativeMethods;

namespace QUALERIO.Function.Engine.Commands
{
    /// <summary>
    /// Safely wipes files and folders.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1401:Fields should be private", Justification = "<Pending>")]
    internal class FileFoldersWiping
    {
        /// <summary>
        /// Raised with a null sender for progress, status and per-object log rows. StartProcessing
        /// and DelFileCallback both raise it without a null check, so a subscriber must be attached
        /// before either of them runs.
        /// </summary>
        internal static event EventHandler<ExecutionEventArgs> FileFoldersWipingChangedState;
        /// <summary>
        /// Raised with a null sender to add one row per object to the report. DelFileCallback
        /// checks it for null, but the web cache branches in StartProcessing invoke it directly.
        /// </summary>
        internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

        /// <summary>
        /// Copied from StartProcessing's analyzeOnly. When it is true, DelFileCallback reports
        /// found items as deletable.
        /// </summary>
        private static bool _analyseOnly;
        /// <summary>
        /// Set by DelFileCallback the first time it answers a non-immediate stop request with 0, so
        /// that answer is given once per StartProcessing run.
        /// </summary>
        private static bool _stopProcessingSent;
        /// <summary>
        /// Holds the last non-empty item name DelFileCallback has seen. It is used when a 512 step
        /// arrives with an empty name, and StartProcessing resets it to empty.
        /// </summary>
        private static string _cachedObjectName;
        private static BaseTask _task;

        /// <summary>
        /// Reassigned from WhoIsLocking on every lock error. The ForEach lambdas read its Count to
        /// decide whether to add separators.
        /// </summary>
        private static List<string> lockingProcesses; // list that stores processes which are locking the file or folder

        /// <summary>
        /// Built once at type initialization from SettingsClass.Language. An invalid culture name
        /// there makes the first use of the type fail with a TypeInitializationException.
        /// </summary>
        private static readonly CultureInfo CurrentCulture = new CultureInfo(SettingsClass.Language);

        /// <summary>
        /// Delete single file
        /// </summary>
        internal static bool SecureDeleteFile(string path)
        {
            // Uses the erase method named by the StandardMethod setting. Enum.Parse throws if that
            // string is not an ESafeEraseMethode member name, and the catch logs and rethrows it,
            // so this method either returns true or throws.
            try
            {
                // The static fields are not reset here, so DelFileCallback sees _task and
                // _analyseOnly as they were last set by StartProcessing.
                ServiceInterface._listCallback = DelFileCallback;

                // exec the delete file engine
                ServiceInterface.RunList(path, (ESafeEraseMethode)Enum.Parse(typeof(ESafeEraseMethode), Settings.Default.StandardMethod), false, !Settings.Default.UseSolid);

                // Reached only when RunList returns without throwing. Analysis is off here because
                // false is passed as the analyse argument.
                return true;
            }
            catch (Exception ex)
            {
                // The bare throw below keeps the original stack trace for the caller after
                // logging.
                Helper.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Starts deleting of placed files and folders.
        /// </summary>
        /// <param name="engineMethod">The engine method.</param>
        /// <param name="analyzeOnly">If <c>true</c> the files and folders are never deleted, only analysed. A report will be returned.</param>
        /// <param name="fileFoldersSplitted">A string containing comma separated file paths or folder paths.</param>
        /// <param name="taskToDo">The task is to do.</param>
        internal static void StartProcessing(ESafeEraseMethode engineMethod, bool analyzeOnly, string fileFoldersSplitted, BaseTask taskToDo)
        {
            // The UI culture is set before any callback runs so that Strings lookups use the
            // configured language.
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            // These assignments must come before RunList because DelFileCallback reads them while
            // the list is processed. Resetting _stopProcessingSent lets a new run answer a stop
            // request again.
            _task = taskToDo;
            _analyseOnly = analyzeOnly;
            _cachedObjectName = string.Empty;
            _stopProcessingSent = false;

            // A null or empty list skips the wipe entirely, but the task-specific cleanups below
            // still run when not analysing.
            if (!string.IsNullOrEmpty(fileFoldersSplitted))
            {
                ServiceInterface._listCallback = DelFileCallback;

                // The last argument is the inverse of UseSolid; for example, UseSolid true passes
                // false.
                ServiceInterface.RunList(fileFoldersSplitted, engineMethod, analyzeOnly, !Settings.Default.UseSolid);
            }

            // The GUID checks are separate ifs rather than else-ifs, so every block whose GUID
            // equals the task Id runs.
            if (!analyzeOnly)
            {
                // *******************************************
                // ** perform IE or IE-related actions      **
                // *******************************************
                if (taskToDo.Id == new Guid("{F2451503-CF67-401c-B6EB-1B933781939A}"))
                {
                    // create string to target the file
                    string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    // The leading backslash is needed because the folder path and this suffix are
                    // concatenated directly, with no separator added.
                    string webcachefile = @"\Microsoft\Windows\WebCache\WebCacheV01.dat";
                    string fullfile = string.Format("{0}{1}", localAppData, webcachefile);

                    // call addin    
                    int res = ServiceInterface.DelFromWebcacheV01(fullfile, "history");

                    // There are three outcomes: 0 reports success, -1032 is handled as a lock
                    // error listing the locking processes, and any other value reports
                    // Strings.DatabaseError. The IEHelper cleanup runs after any of them.
                    if (res == 0)
                    {
                        // call event
                        InsertItemsIntoReport(null, new InsertItemsIntoReportEventArgs(fullfile, 0, DateTime.Now, Strings.SecurelyDeleted, false));
                        FileFoldersWipingChangedState(null, new ExecutionEventArgs(taskToDo) { Result = res == 0, ObjectName = fullfile, DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, fullfile) });
                    }
                    else if (res == -1032)
                    {
                        // locking err, cant del
                        string lockingFullErrMsg = "";
                        // The prefix is kept even if WhoIsLocking returns no names, which leaves
                        // just the prefix and a space.
                        lockingFullErrMsg = Strings.LockedBy + " ";

                        // get the locking processes
                        lockingProcesses = ServiceInterface.WhoIsLocking(fullfile);

                        // A separator follows every name only when there are two or more names.
                        // For example, names A and B give LockedBy A; B; while a single name A
                        // gives LockedBy A.
                        lockingProcesses.ForEach(name =>
                        {
                            // and append the process names
                            lockingFullErrMsg += name;
                            if (lockingProcesses.Count > 1)
                            {
                                lockingFullErrMsg += "; ";
                            }
                        });

                        // This is always false here because the branch only runs when res is
                        // -1032.
                        bool downloadResultIsOk = res == 0;

                        ServiceInterface.WriteToLog("res ist " + downloadResultIsOk);

                        // In this branch the state event is raised before the report row, which is
                        // the reverse of the success and other-error branches.
                        FileFoldersWipingChangedState(
                            null,
                            new ExecutionEventArgs(taskToDo)
                            {
                                Result = downloadResultIsOk,
                                ObjectName = fullfile,
                                DatagridViewLogRowMessage = fullfile + " " + lockingFullErrMsg,
                                ErrMsg = lockingFullErrMsg
                            });

                        InsertItemsIntoReport.Invoke(null, new InsertItemsIntoReportEventArgs(fullfile, 0, DateTime.Now, lockingFullErrMsg, false));
                    }
                    else
                    {
                        // other err
                        InsertItemsIntoReport.Invoke(null, new InsertItemsIntoReportEventArgs(fullfile, 0, DateTime.Now, Strings.DatabaseError, false));
                        FileFoldersWipingChangedState(null, new ExecutionEventArgs(taskToDo) { Result = res == 0, ObjectName = fullfile, DatagridViewLogRowMessage = fullfile + " " + Strings.DatabaseError, ErrMsg = Strings.DatabaseError });
                    }

                    IEHelper.CleanUpIEBrowsingHistory();
                }

                // The downloads cleanup has no web cache step and raises no result event; only
                // IEHelper is called.
                if (taskToDo.Id == new Guid("{452BA196-319E-4AE4-BB10-CB1118838062}"))
                {
                    IEHelper.CleanUpIEDownloads();
                }

                // Passwords are cleared with the false argument, and form data is cleared right
                // after.
                if (taskToDo.Id == new Guid("{de666b05-ed4b-4bea-a16a-50b3b6a3adc3}"))
                {
                    IEHelper.CleanUpIEPasswords(false);

                    // and clear formdata
                    IEHelper.CleanUpIEFormData();
                }

                // Uses the same three-way result handling as the history block, but passes
                // "cookies" to DelFromWebcacheV01. The raw result code is logged before branching.
                if (taskToDo.Id == new Guid("{512FFC26-3417-496a-9D04-9E7BCD20DE09}"))
                {
                    // create string to target the file
                    string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string webcachefile = @"\Microsoft\Windows\WebCache\WebCacheV01.dat";
                    string fullfile = string.Format("{0}{1}", localAppData, webcachefile);

                    // call addin
                    int res = ServiceInterface.DelFromWebcacheV01(fullfile, "cookies");
                    ServiceInterface.WriteToLog("result ist " + res.ToString());
                    if (res == 0)
                    {
                        // call event
                        InsertItemsIntoReport.Invoke(null, new InsertItemsIntoReportEventArgs(fullfile, 0, DateTime.Now, Strings.SecurelyDeleted, false));
                        FileFoldersWipingChangedState(null, new ExecutionEventArgs(taskToDo) { Result = res == 0, ObjectName = fullfile, DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, fullfile) });
                    }
                    else if (res == -1032)
                    {
                        // locking err, cant del
                        string lockingFullErrMsg = "";
                        lockingFullErrMsg = Strings.LockedBy + " ";

                        // get the locking processes
                        lockingProcesses = ServiceInterface.WhoIsLocking(fullfile);

                        lockingProcesses.ForEach(name =>
                        {
                            // and append the process names
                            lockingFullErrMsg += name;
                            if (lockingProcesses.Count > 1)
                            {
                                lockingFullErrMsg += "; ";
                            }
                        });

                        FileFoldersWipingChangedState(
                            null,
                            new ExecutionEventArgs(taskToDo)
                            {
                                Result = res == 0,
                                ObjectName = fullfile,
                                DatagridViewLogRowMessage = fullfile + " " + lockingFullErrMsg,
                                ErrMsg = lockingFullErrMsg
                            });

                        InsertItemsIntoReport.Invoke(null, new InsertItemsIntoReportEventArgs(fullfile, 0, DateTime.Now, lockingFullErrMsg, false));
                    }
                    else
                    {
                        // other err
                        InsertItemsIntoReport.Invoke(null, new InsertItemsIntoReportEventArgs(fullfile, 0, DateTime.Now, Strings.DatabaseError, false));
                        FileFoldersWipingChangedState(null, new ExecutionEventArgs(taskToDo) { Result = res == 0, ObjectName = fullfile, DatagridViewLogRowMessage = fullfile + " " + Strings.DatabaseError, ErrMsg = Strings.DatabaseError });
                    }

                    IEHelper.CleanUpIECookies();
                }

                // Uses the same three-way result handling with the "cache" argument, followed by
                // the temp file cleanup.
                if (taskToDo.Id == new Guid("{CE1A1A48-1109-4852-9B63-D1BE6AE07DF9}"))
                {
                    // create string to target the file
                    string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string webcachefile = @"\Microsoft\Windows\WebCache\WebCacheV01.dat";
                    string fullfile = string.Format("{0}{1}", localAppData, webcachefile);

                    // call addin    
                    int res = ServiceInterface.DelFromWebcacheV01(fullfile, "cache");

                    if (res == 0)
                    {
                        // call event
                        InsertItemsIntoReport.Invoke(null, new InsertItemsIntoReportEventArgs(fullfile, 0, DateTime.Now, Strings.SecurelyDeleted, false));
                        FileFoldersWipingChangedState(null, new ExecutionEventArgs(taskToDo) { Result = res == 0, ObjectName = fullfile, DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, fullfile) });
                    }
                    else if (res == -1032)
                    {
                        // locking err, cant del
                        string lockingFullErrMsg = "";
                        lockingFullErrMsg = Strings.LockedBy + " ";

                        // get the locking processes
                        lockingProcesses = ServiceInterface.WhoIsLocking(fullfile);

                        lockingProcesses.ForEach(name =>
                        {
                            // and append the process names
                            lockingFullErrMsg += name;
                            if (lockingProcesses.Count > 1)
                            {
                                lockingFullErrMsg += "; ";
                            }
                        });

                        FileFoldersWipingChangedState(
                            null,
                            new ExecutionEventArgs(taskToDo)
                            {
                                Result = res == 0,
                                ObjectName = fullfile,
                                DatagridViewLogRowMessage = fullfile + " " + lockingFullErrMsg,
                                ErrMsg = lockingFullErrMsg
                            });

                        InsertItemsIntoReport.Invoke(null, new InsertItemsIntoReportEventArgs(fullfile, 0, DateTime.Now, lockingFullErrMsg, false));
                    }
                    else
                    {
                        // other err
                        InsertItemsIntoReport.Invoke(null, new InsertItemsIntoReportEventArgs(fullfile, 0, DateTime.Now, Strings.DatabaseError, false));
                        FileFoldersWipingChangedState(null, new ExecutionEventArgs(taskToDo) { Result = res == 0, ObjectName = fullfile, DatagridViewLogRowMessage = fullfile + " " + Strings.DatabaseError, ErrMsg = Strings.DatabaseError });
                    }

                    IEHelper.CleanUpIETempFiles();
                }
            }
        }

        /// <summary>
        /// Translates one ListEventArgs from ServiceInterface into UI and report events and returns
        /// 0 or 1. Checks run in a fixed order and the first match returns: stop requests,
        /// cancel-only polls, then errors, analysed items, erase, done, and process step flags 4,
        /// 512 and 32. Any other event returns 1.
        /// </summary>
        private static int DelFileCallback(ServiceInterface.ListEventArgs listEventArgs)
        {
            // reset culture to avoid some NTDLL byte array errors on certain systems
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
            {
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }

            // With an immediate stop, every call returns 0. With a normal stop, only the first
            // call after the request returns 0. Later calls fall through and are processed as
            // usual because _stopProcessingSent is already set.
            if (MessageChannel.StopProcessingRequested)
            {
                // return false (0x00000000)
                if (MessageChannel.ImmediateStopRequested)
                {
                    return 0;
                }

                if (!MessageChannel.ImmediateStopRequested && !_stopProcessingSent)
                {
                    _stopProcessingSent = true;
                    return 0;
                }
            }

            // A cancel-only poll builds no events and answers 1 once the stop checks above have
            // passed.
            if (listEventArgs.checkForCancelOnly)
            {
                // return true (0x00000001)
                return 1;
            }

            // Step flags are tested as bit masks, so a processStep carrying both 16 and 64 raises
            // two status events. In either case execution continues into the general progress
            // handling below.
            if (listEventArgs.isStepChange)
            {
                // this is a "global" step
                if (((int)listEventArgs.processStep & 16) == 16)
                {
                    // progress text is (re)set automatically due to big callback amount
                    ExecutionEventArgs preProgress = new ExecutionEventArgs(_task) { Status = Strings.CalculatingRemainingTime, Result = true };
                    FileFoldersWipingChangedState(null, preProgress);
                }

                if (((int)listEventArgs.processStep & 64) == 64)
                {
                    ExecutionEventArgs myProgress = new ExecutionEventArgs(_task) { Status = Strings.DeletingObjects, Result = true };
                    FileFoldersWipingChangedState(null, myProgress);
                }
            }

            // Result starts as the inverse of isErrorOccured, so any error flag marks this
            // progress as failed even when win32Error is 0.
            ExecutionEventArgs myProgress2 = new ExecutionEventArgs(_task) { Result = !listEventArgs.isErrorOccured };

            // triggers in hdr
            TimeSpan ts = new TimeSpan(0, 0, 0, listEventArgs.timeRemain);
            // timeRemain is taken as seconds; for example, 125 becomes 0:02:05 before Helper
            // formats it.
            myProgress2.RemainingTime = Helper.GetFormatedTimeString(ts);

            // When both counters are zero there is no pass information, so the pass text is
            // cleared instead of formatting two zeros.
            if ((listEventArgs.passCurrent == 0) && (listEventArgs.passTotal == 0))
            {
                myProgress2.Pass = string.Empty;
            }
            else
            {
                myProgress2.Pass = string.Format(Strings.Of, listEventArgs.passCurrent, listEventArgs.passTotal);
            }

            if ((listEventArgs.itemCurrent == 0) && (listEventArgs.itemTotal == 0))
            {
                myProgress2.Itemcount = string.Empty;
            }
            else
            {
                // Counts are grouped by thousands, for example 12345 as 12,345. The group
                // separator comes from the thread's CurrentCulture, which this class does not set.
                myProgress2.Itemcount = string.Format(Strings.Of, listEventArgs.itemCurrent.ToString("#,##0"), listEventArgs.itemTotal.ToString("#,##0"));
            }

            myProgress2.ProgressInPercent = listEventArgs.progress;
            myProgress2.ObjectName = listEventArgs.itemName;
            myProgress2.Status = Strings.DeletingObjects;
            myProgress2.TotalBytesToDo = listEventArgs.totalBytesA;

            // cache objectname to buffer var
            if (!string.IsNullOrEmpty(myProgress2.ObjectName))
            {
                // Only non-empty names replace the cached name, so the last readable name survives
                // for the 512 step below.
                _cachedObjectName = myProgress2.ObjectName;
            }

            // An error with win32Error 0 skips this branch and is handled by the later checks with
            // Result false.
            if (listEventArgs.isErrorOccured && (listEventArgs.win32Error != 0))
            {
                // Marks the execution as finished for this error event, although the callback
                // still returns 1 below.
                myProgress2.ExecutionFinished = true;

                // parse user defined error and find error msg
                if ((listEventArgs.win32Error & 0x60000000u) == 0x60000000u)
                {
                    // Codes with both bits of 0x60000000 set, for example 0x60000005, are looked
                    // up as user-defined messages before the locked check runs.
                    myProgress2.ErrMsg = ManagedMethods.GetUserDefinedErrorMessage(listEventArgs.win32Error);
                }
                else if (listEventArgs.win32Error == 32) // else item is locked
                {
                    // get processes which locks the item
                    myProgress2.ErrMsg = Strings.LockedBy + " ";

                    // get the locking processes
                    lockingProcesses = ServiceInterface.WhoIsLocking(myProgress2.ObjectName);

                    // Uses the same separator rule as in StartProcessing: a separator follows each
                    // name only when two or more processes are listed.
                    lockingProcesses.ForEach(name =>
                    {
                        // and append the process names
                        myProgress2.ErrMsg += name;
                        if (lockingProcesses.Count > 1)
                        {
                            myProgress2.ErrMsg += "; ";
                        }
                    });

                    // give standard err msg if process list failed
                    if (myProgress2.ErrMsg == Strings.LockedBy + " ")
                    {
                        // The text still equals the bare prefix only when WhoIsLocking returned no
                        // names. In that case the Win32 message for code 32 is used instead.
                        myProgress2.ErrMsg = ManagedMethods.GetWin32ErrMsg(listEventArgs.win32Error);
                    }
                }
                else // not user defined error, use standard
                {
                    myProgress2.ErrMsg = ManagedMethods.GetWin32ErrMsg(listEventArgs.win32Error);
                }

                // The log row is the object name and the error text joined by a single space.
                myProgress2.DatagridViewLogRowMessage = string.Format("{0} {1}", myProgress2.ObjectName, myProgress2.ErrMsg);

                // with errstring    
                if (InsertItemsIntoReport != null)
                {
                    // itemDoneSize is reported as the size even for the failed item.
                    InsertItemsIntoReport(null, new InsertItemsIntoReportEventArgs(myProgress2.ObjectName, listEventArgs.itemDoneSize, DateTime.Now, myProgress2.ErrMsg, false));
                }

                FileFoldersWipingChangedState(null, myProgress2);
                return 1;
            }

            // Applies only in analysis mode: each found item is reported as deletable and shown as
            // a log row.
            if (listEventArgs.isItemFound && _analyseOnly)
            {
                if (InsertItemsIntoReport != null)
                {
                    InsertItemsIntoReport(null, new InsertItemsIntoReportEventArgs(myProgress2.ObjectName, listEventArgs.itemDoneSize, DateTime.Now, Strings.CanSecurelyDeleted, false));
                }

                myProgress2.DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, myProgress2.ObjectName);
                FileFoldersWipingChangedState(null, myProgress2);
                return 1;
            }

            if (listEventArgs.isItemErase)
            {
                // Raises a progress event with a log row but adds no report row; the report row is
                // added when the item is done.
                myProgress2.DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, myProgress2.ObjectName);
                FileFoldersWipingChangedState(null, myProgress2);
                return 1;
            }

            if (listEventArgs.isItemDone)
            {
                // Adds the report row but raises no state event, so the done step produces no
                // separate log row.
                if (InsertItemsIntoReport != null)
                {
                    InsertItemsIntoReport(null, new InsertItemsIntoReportEventArgs(myProgress2.ObjectName, listEventArgs.itemDoneSize, DateTime.Now, Strings.SecurelyDeleted, false));
                }

                return 1;
            }

            if (((int)listEventArgs.processStep & 4) == 4)
            {
                // Flag 4 forces a completed display: 100 percent, success, no remaining time and
                // an empty log row.
                myProgress2.ProgressInPercent = 100;
                myProgress2.Result = true;
                myProgress2.RemainingTime = string.Empty;
                myProgress2.DatagridViewLogRowMessage = string.Empty;
                FileFoldersWipingChangedState(null, myProgress2);
                return 1;
            }

            if (((int)listEventArgs.processStep & 512) == 512)
            {
                // check if name of object could not encoded, because of forbidden chars
                if (string.IsNullOrEmpty(myProgress2.ObjectName))
                {
                    // Falls back to the cached name so that the log row still names an object.
                    myProgress2.ObjectName = _cachedObjectName;
                }

                myProgress2.DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, myProgress2.ObjectName);
                FileFoldersWipingChangedState(null, myProgress2);
                return 1;
            }

            // show notice
            if (((int)listEventArgs.processStep & 32) == 32)
            {
                // Flag 32 replaces the deleting status with the object-count text and leaves the
                // log row empty.
                myProgress2.Status = Strings.CalculatingObjectCount;
                myProgress2.DatagridViewLogRowMessage = string.Empty;
                FileFoldersWipingChangedState(null, myProgress2);
                return 1;
            }

            // Unmatched events raise nothing and let the run continue.
            return 1;
        }
    }
}
