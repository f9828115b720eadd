/*
 * Runs free-space wiping for a task's target objects with one worker per disk, and turns the
 * native engine's progress callbacks into UI state events and report rows. StartProcessing copies
 * the targets into shared static state, groups them by disk and hands one FreeSpaceWiping per
 * group to the worker manager. Each worker's Start asks the native service to erase every object
 * in its group. While erasing, the service calls back FreeSpaceWipingCallback for progress and
 * PromptCallback for volume-lock questions; the constructor registers both. The static lookup list
 * and the stop bookkeeping must be set by StartProcessing before any callback arrives, because the
 * callbacks read them.
 */
namespace QUALERIO.Function.Engine.Commands
{
    using QUALERIO.Function.Properties;
    using MelsaRa.SafeErase.FunctionNative;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading;
    using FunctionCore;
    using FunctionCore.StringResources;
    using ServiceInterface = FunctionCore.ServiceInterface;
    using QUALERIO.Function.Task;
    using QUALERIO.Function.Engine.CsManagedBridge;

    /// <summary>
    /// One instance is a worker item for the objects of a single disk, while the lookup list, stop
    /// bookkeeping and remember flag are static and shared by every instance.
    /// </summary>
    public class FreeSpaceWiping : IWorkerItem
    {
        #region Constructors

        /// <summary>
        /// Keeps the disk's objects and erase options for Start, and points the service's progress
        /// and prompt callbacks at this class's static handlers; every instance assigns the same
        /// handlers, so creating several workers leaves one consistent registration.
        /// </summary>
        internal FreeSpaceWiping(List<XmlFileSystemObject> objectToDelete, NativeMethods.ESafeEraseMethode eraseMethod, bool analyseOnly)
        {
            _objectToDelete = objectToDelete;
            _eraseMethod = eraseMethod;
            _analyseOnly = analyseOnly;

            ServiceInterface._freespaceWipingCallback = FreeSpaceWipingCallback;
            ServiceInterface._userPrompt = PromptCallback;
        }

        #endregion

        #region Fields

        /// <summary>
        /// Copy of every target object across all disks, set by StartProcessing and searched by the
        /// callbacks to turn a disk and region id back into an object and its name.
        /// </summary>
        private static List<XmlFileSystemObject> _objectDictionary;
        /// <summary>
        /// Disk ids that have already received their one stop answer since the last
        /// StartProcessing; FreeSpaceWipingCallback fills it.
        /// </summary>
        private static List<int> _stopProcessingSentToDisk;
        /// <summary>
        /// Cleared by PromptCallback before it asks, set through SetCbLockVolume, and read by
        /// PromptCallback once the question returns.
        /// </summary>
        private static bool rememberDecision;

        #endregion

        #region Properties
        /// <summary>
        /// Passed unchanged to the service as its analyse-only argument.
        /// </summary>
        private readonly bool _analyseOnly;
        private readonly NativeMethods.ESafeEraseMethode _eraseMethod;
        private readonly bool _isAutoClean;

        /// <summary>
        /// Objects of one disk group, processed in list order by Start.
        /// </summary>
        private readonly List<XmlFileSystemObject> _objectToDelete;

        #endregion

        #region Methods

        #region public

        /// <summary>
        /// IWorkerItem entry point that walks this worker's disk group with the method and analyse
        /// flag given at construction.
        /// </summary>
        public void Start()
        {
            FreeSpaceEraseOnObjects(_objectToDelete, _eraseMethod, _analyseOnly);
        }
        #endregion

        #region internal

        /// <summary>
        /// Raised with a null sender once for each progress callback that is not answered as a stop
        /// or cancel check; it carries status, progress and whether the run has finished.
        /// </summary>
        internal static event EventHandler<ExecutionEventArgs> FreeSpaceWipingChangedState;


        /// <summary>
        /// Raised with a null sender to add a row to the report, for skipped objects, errors and
        /// completed erase steps.
        /// </summary>
        internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;


        /// <summary>
        /// Resets the shared state and then fans out by disk: objects on disks 0 and 1 give two
        /// workers, which are passed to the worker manager together with the limit from
        /// Constants.GetMaxActionPossibleOneTime().
        /// </summary>
        public static void StartProcessing(BaseTask task, NativeMethods.ESafeEraseMethode engineMethod, bool analyzeOnly)
        {
            // A new list is built so that later changes to the task's collection do not alter the
            // lookup the callbacks use.
            _objectDictionary = new List<XmlFileSystemObject>(task.PredefinedAndUserTargetObjects);
            // Starts empty for each run, so disks recorded during an earlier run get their stop
            // answer again in this run.
            _stopProcessingSentToDisk = new List<int>();

            // Sets the UI culture of the calling thread so the localized strings follow the
            // configured language.
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;

            // An empty target list ends the call here, after the shared state has been reset, and
            // no workers are created.
            if (task.PredefinedAndUserTargetObjects.Count == 0)
            {
                return;
            }

            // Each entry's Value holds the objects of one disk, and each entry becomes its own
            // worker.
            var objectsGroupedByDisk = Controller.GroupXmlFileSystemObjectsByDisk(task.PredefinedAndUserTargetObjects);

            var workerItems = new List<IWorkerItem>();
            foreach (var item in objectsGroupedByDisk)
            {
                workerItems.Add(new FreeSpaceWiping(item.Value, engineMethod, analyzeOnly));
            }

            Workermanager.StartExecution(Constants.GetMaxActionPossibleOneTime(), workerItems);
        }

        #endregion

        #region private

        /// <summary>
        /// Walks the objects in order. Once a stop is requested, every remaining object is skipped
        /// without calling the service, although the loop still runs to its end.
        /// </summary>
        private static void FreeSpaceEraseOnObjects(IEnumerable<XmlFileSystemObject> objectsToProcess, NativeMethods.ESafeEraseMethode engineMethod, bool analyzeOnly)
        {
            foreach (var fileSystemObject in objectsToProcess)
            {
                if (MessageChannel.StopProcessingRequested)
                {
                    continue;
                }

                // Logs the object's name with its drive and region numbers before any work is done
                // on it.
                ServiceInterface.WriteToLog(string.Format("processing object {0} DnR:{1} PNR:{2}",
                    fileSystemObject.ObjectName,
                    fileSystemObject.DriveNumber,
                    fileSystemObject.RegionNumber));

                // The service is called only when cluster tips, free space or file-system records
                // are selected in the task parameters. The three flags are forwarded as given, and
                // UseSolid is inverted for the last argument.
                if (FreeSpaceWipingTask.Parameter.EraseClusterTips || FreeSpaceWipingTask.Parameter.EraseFreeSpace || FreeSpaceWipingTask.Parameter.EraseMFTRecords)
                {
                    ServiceInterface.EraseFreespace(
                        (uint)fileSystemObject.DiskId,
                        (uint)fileSystemObject.RegionNumber,
                        analyzeOnly,
                        FreeSpaceWipingTask.Parameter.EraseClusterTips,
                        FreeSpaceWipingTask.Parameter.EraseMFTRecords,
                        FreeSpaceWipingTask.Parameter.EraseFreeSpace,
                        engineMethod,
                        !Settings.Default.UseSolid);
                }
                else
                {
                    // skip objects if cleantask
                    InsertItemsIntoReport(null, 
                        new InsertItemsIntoReportEventArgs(fileSystemObject.ObjectName, 
                        0, 
                        DateTime.Now,
                        Strings.WillBeIgnoredOnClean,
                        false,
                        fileSystemObject.DiskId));

                    // Without question listeners the hint dialog is skipped, but the report row
                    // above has already been written.
                    if (!MessageChannel.QuestionEventListenersExist)
                    {
                        continue;
                    }

                    // Builds a one-button informational hint, and its result is never read.
                    var args = new MessageChannel.QuestionEventArgs();
                    args.QuestionParameters.Caption = Strings.Hint;
                    args.QuestionParameters.MessageText = Strings.SkipFreeSpaceWiping;
                    args.QuestionParameters.ButtonRightText = Strings.OK;
                    args.QuestionParameters.ButtonRightResult = Strings.OK;
                    args.QuestionParameters.MessageIcon = MessageChannel.EIcon.Info;
                    args.QuestionParameters.DefaultDialogResult = Strings.OK;
                    MessageChannel.SendQuestionEvent(args, showMessageBox: true);
                }
            }
        }

        /// <summary>
        /// Returns the first object in list order that lies on the given disk and whose RegionId
        /// either equals regionId or is -1, or null when none matches. With the list [disk 2 region
        /// -1, disk 2 region 3], a query for disk 2 region 3 returns the first entry, because it is
        /// met first.
        /// </summary>
        private static XmlFileSystemObject GetXmlFileSystemObjectByDiskIdAndRegionId(int diskId, int regionId)
        {
            foreach (var fileSystemObject in _objectDictionary)
            {
                var eqDid = fileSystemObject.DiskId == diskId;
                var eqRid = fileSystemObject.RegionId == regionId;

                if (eqDid)
                {
                    if (eqRid)
                    {
                        return fileSystemObject;
                    }
                    if (fileSystemObject.RegionId == -1)
                    {
                        return fileSystemObject;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Handles each native progress report. It answers stop and cancel checks, builds an
        /// ExecutionEventArgs from the raw counters, lets every set step flag add its log row, item
        /// count or report row, and then raises FreeSpaceWipingChangedState once. It returns 0 only
        /// as a stop answer and 1 otherwise.
        /// </summary>
        private static int FreeSpaceWipingCallback(ServiceInterface.FreespaceWipingEventArgs args)
        {
            // A callback may arrive on a thread with a different UI culture, so the configured
            // culture is applied again before any localized string is read.
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
            {
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }

            // With a stop pending, an immediate stop answers 0 every time. Otherwise each disk
            // gets 0 only once, on its first callback after the request, and later callbacks for
            // that disk fall through to normal handling; with disks 1 and 2 active, the first
            // callback from each returns 0 and is recorded.
            if (MessageChannel.StopProcessingRequested)
            {
                if (MessageChannel.ImmediateStopRequested)
                {
                    return 0;
                }

                if (!MessageChannel.ImmediateStopRequested && !_stopProcessingSentToDisk.Contains(args.diskId))
                {
                    _stopProcessingSentToDisk.Add(args.diskId);
                    return 0;
                }
            }

            // Pure cancel polls are answered after the stop check, so a pending stop is still
            // reported to them, and they raise no event.
            if (args.checkForCancelOnly == 1)
            {
                return 1;
            }

            // Resolves the object behind this callback so its name can be used in the log rows
            // below.
            var tempFileSystemObject = GetXmlFileSystemObjectByDiskIdAndRegionId(args.diskId, args.regionId);

            // RemainingTime is built from seconds, so 3725 becomes a TimeSpan of 1 h 2 min 5 s
            // before formatting. Status comes from GetStatus for the same step flags.
            var executionArgs = new ExecutionEventArgs(FreeSpaceWipingTask.Instance)
            {
                Result = args.isErrorOccurred == 0,
                RemainingTime = Helper.GetFormatedTimeString(new TimeSpan(0, 0, 0, args.timeRemain)),
                ProgressInPercent = args.progress,
                Status = GetStatus(args),
                TotalBytesToDo = args.totalBytesA,
                DiskId = args.diskId
            };

            // When both pass counters are zero no pass text is shown; otherwise the Of format gets
            // current and total, such as 2 and 3.
            if (args.passCurrent == 0 && args.passTotal == 0)
            {
                executionArgs.Pass = string.Empty;
            }
            else
            {
                executionArgs.Pass = string.Format(Strings.Of, args.passCurrent, args.passTotal);
            }

            // error at i.e. erasing fat record
            if (args.isErrorOccurred > 0)
            {
                // An error skips all step handling. The Win32 code is turned into text, a report
                // row is added under the cluster-tip file name or, when there is none, under the
                // status text, and then the run is marked finished and the event is raised.
                executionArgs.ErrMsg = ManagedMethods.GetWin32ErrMsg(args.win32Error);

                // The file name is included only when the service supplied one.
                executionArgs.DatagridViewLogRowMessage = !string.IsNullOrEmpty(args.clusterTipFileName) ?
                    string.Format("{0}: {1} {2}", executionArgs.Status, args.clusterTipFileName, executionArgs.ErrMsg)
                    :
                    string.Format("{0}: {1}", executionArgs.Status, executionArgs.ErrMsg);

                var name = string.IsNullOrEmpty(args.clusterTipFileName) ? executionArgs.Status : args.clusterTipFileName;

                InsertItemsIntoReport(null, new InsertItemsIntoReportEventArgs(name, 0, DateTime.Now, executionArgs.ErrMsg, false, args.diskId));

                executionArgs.ExecutionFinished = true;

                FreeSpaceWipingChangedState(null, executionArgs);

                return 1;
            }

            /* EnumeratingClusterTipsStart */
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.EnumTipsStart) == NativeMethods.emProcessStepFwrain.EnumTipsStart)
            {
                // Each step flag is tested on its own with a bitwise AND, so one callback that
                // carries several flags runs several of these blocks in order, and later blocks
                // overwrite the log row, name and item count set by earlier ones.
                executionArgs.DatagridViewLogRowMessage = string.Format("{0} {1}", executionArgs.Status, tempFileSystemObject.ObjectName);
                executionArgs.DatagridViewLogRowMessage = string.Format("{0}: {1}", tempFileSystemObject.ObjectName, executionArgs.Status);
                // Counts use group separators from the thread's formatting culture, so 12345 of
                // 20000 is shown as 12,345 and 20,000 in the Of format under en-US.
                executionArgs.Itemcount = string.Format(Strings.Of, args.clusterTipFileCurr.ToString("#,##0"), args.clusterTipFileTotal.ToString("#,##0"));
            }

            /* ClusTipStart */
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.ClusTipStart) == NativeMethods.emProcessStepFwrain.ClusTipStart)
            {
                // Labels the kind of object being processed in the UI while cluster tips are
                // handled.
                executionArgs.NameOfFileSystemObject = Strings.Clusters;
                executionArgs.DatagridViewLogRowMessage = string.Format("{0} {1}", executionArgs.Status, tempFileSystemObject.ObjectName);
            }

            /* SlackDelCurrComplete, (should be named DeleteComplete) */
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.SlackDelCurrComplete) == NativeMethods.emProcessStepFwrain.SlackDelCurrComplete)
            {
                // A completed cluster-tip file gets its own report row, and ErrMsg defaults to the
                // securely-deleted text when nothing has set it.
                if (!string.IsNullOrEmpty(args.clusterTipFileName))
                {
                    if (executionArgs.ErrMsg == null)
                    {
                        executionArgs.ErrMsg = Strings.SecurelyDeleted;
                    }
                    InsertItemsIntoReport(null, new InsertItemsIntoReportEventArgs(args.clusterTipFileName, 0, DateTime.Now, executionArgs.ErrMsg, false, args.diskId));
                    // Setting ObjectName lets the log row below, and any FreeSetFreeDone or
                    // AllDone block later in this call, use the file name.
                    executionArgs.ObjectName = args.clusterTipFileName;
                }

                executionArgs.DatagridViewLogRowMessage = string.Format("{0} {1}", executionArgs.Status, executionArgs.ObjectName);
                executionArgs.Itemcount = string.Format(Strings.Of, args.clusterTipFileCurr.ToString("#,##0"), args.clusterTipFileTotal.ToString("#,##0"));
            }

            /* FatDelStart */
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.FatDelStart) == NativeMethods.emProcessStepFwrain.FatDelStart)
            {
                executionArgs.DatagridViewLogRowMessage = string.Format("{0} {1}", executionArgs.Status, tempFileSystemObject.ObjectName);
                executionArgs.NameOfFileSystemObject = Strings.FileSystemRecords;
            }

            /* FatDel */
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.FatDel) == NativeMethods.emProcessStepFwrain.FatDel)
            {
                executionArgs.DatagridViewLogRowMessage = string.Format("{0} {1}", executionArgs.Status, tempFileSystemObject.ObjectName);

                // The record counter is shown only when the total is positive; with a zero total
                // the item count stays unset.
                if (args.freeFSRecordTotal > 0)
                {
                    executionArgs.Itemcount = string.Format(Strings.Of, args.freeFSRecordCurr.ToString("#,##0"), args.freeFSRecordTotal.ToString("#,##0"));
                }
            }

            /* FatDelCls */
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.FatDelCls) == NativeMethods.emProcessStepFwrain.FatDelCls)
            {
                executionArgs.ObjectName = tempFileSystemObject.ObjectName;
                executionArgs.DatagridViewLogRowMessage = string.Format("{0} {1}", executionArgs.Status, executionArgs.ObjectName);
                // Reports the total bytes of the erased FAT records as one summary row rather than
                // one row per record.
                InsertItemsIntoReport(null, new InsertItemsIntoReportEventArgs(Strings.DeletedFatRecords, args.freeFSTotalBytesE, DateTime.Now, Strings.SecurelyDeleted, false, args.diskId));
            }

            /* MftDelStart */
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.MftDelStart) == NativeMethods.emProcessStepFwrain.MftDelStart)
            {
                executionArgs.DatagridViewLogRowMessage = string.Format("{0} {1}", executionArgs.Status, tempFileSystemObject.ObjectName);
                executionArgs.NameOfFileSystemObject = Strings.FileSystemRecords;
            }

            /* MftDel */
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.MftDel) == NativeMethods.emProcessStepFwrain.MftDel)
            {
                executionArgs.DatagridViewLogRowMessage = string.Format("{0} {1}", executionArgs.Status, tempFileSystemObject.ObjectName);
                executionArgs.ObjectName = tempFileSystemObject.ObjectName;

                if (args.freeFSRecordTotal > 0)
                {
                    executionArgs.Itemcount = string.Format(Strings.Of, args.freeFSRecordCurr.ToString("#,##0"), args.freeFSRecordTotal.ToString("#,##0"));
                }
            }

            /* MftDelCls */
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.MftDelCls) == NativeMethods.emProcessStepFwrain.MftDelCls)
            {
                executionArgs.DatagridViewLogRowMessage = string.Format("{0} {1}", executionArgs.Status, tempFileSystemObject.ObjectName);
                executionArgs.ObjectName = tempFileSystemObject.ObjectName;
                // Gives MFT records the same kind of summary row, with their total bytes, as FAT
                // records get.
                InsertItemsIntoReport(null, new InsertItemsIntoReportEventArgs(Strings.DeletedMFTRecords, args.freeFSTotalBytesE, DateTime.Now, Strings.SecurelyDeleted, false, args.diskId));
            }

            /* DoneAndDo */
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.DoneAndDo) == NativeMethods.emProcessStepFwrain.DoneAndDo)
            {
                executionArgs.DatagridViewLogRowMessage = string.Format("{0} {1}", executionArgs.Status, tempFileSystemObject.ObjectName);
                executionArgs.NameOfFileSystemObject = Strings.Clusters;
            }

            /* UpdateUiEveryStepProcessed */
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.FreeSetFree) == NativeMethods.emProcessStepFwrain.FreeSetFree)
            {
                executionArgs.DatagridViewLogRowMessage = string.Format("{0} {1}", executionArgs.Status, tempFileSystemObject.ObjectName);

                // Counts free-space clusters instead of records, and shows the count only when the
                // total is positive.
                if (args.freeSpaceClusterTotal > 0)
                {
                    executionArgs.Itemcount = string.Format(Strings.Of, args.freeSpaceClusterCurr.ToString("#,##0"), args.freeSpaceClusterTotal.ToString("#,##0"));
                }

                executionArgs.ObjectName = tempFileSystemObject.ObjectName;
            }

            /* FreeSetFreeDone */
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.FreeSetFreeDone) == NativeMethods.emProcessStepFwrain.FreeSetFreeDone)
            {
                executionArgs.DatagridViewLogRowMessage = string.Format("{0} {1}", executionArgs.Status, tempFileSystemObject.ObjectName);

                if (args.freeFSRecordTotal > 0)
                {
                    executionArgs.Itemcount = string.Format(Strings.Of, args.freeFSRecordCurr.ToString("#,##0"), args.freeFSRecordTotal.ToString("#,##0"));
                }

                // ExecutionEventArgs is created anew for every callback, so this row is written
                // only when an earlier block in the same call set ObjectName, for example when
                // FreeSetFree arrives together with FreeSetFreeDone.
                if (!string.IsNullOrEmpty(executionArgs.ObjectName))
                {
                    InsertItemsIntoReport(null, new InsertItemsIntoReportEventArgs(executionArgs.ObjectName, args.freeClusterTotalBytesE, DateTime.Now, Strings.FreeSpaceErased, false, args.diskId));
                }
            }

            /* AllDone */
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.AllDone) == NativeMethods.emProcessStepFwrain.AllDone)
            {
                executionArgs.DatagridViewLogRowMessage = string.Format("{0} {1}", executionArgs.Status, tempFileSystemObject.ObjectName);

                // Completion forces 100 percent, marks the run finished and clears the remaining
                // time, whatever counters were passed in.
                executionArgs.ProgressInPercent = 100;
                executionArgs.ExecutionFinished = true;
                executionArgs.RemainingTime = string.Empty;

                // The closing report row uses whatever ObjectName the earlier blocks in this call
                // set.
                InsertItemsIntoReport(null, 
                    new InsertItemsIntoReportEventArgs(
                        executionArgs.ObjectName,
                        args.freeClusterTotalBytesE,
                        DateTime.Now,
                        Strings.FreeSpaceErased,
                        false,
                        args.diskId));
            }

            // Raised once per callback with the combined result of all the step blocks.
            FreeSpaceWipingChangedState(null, executionArgs);

            return 1;
        }

        /// <summary>
        /// Answers the service's questions. Only LockVolume is handled, and any other reason gets
        /// Error. Without question listeners the answer is Ignore; otherwise the CbLockVolume
        /// setting decides whether the user is asked or a stored choice is returned.
        /// </summary>
        private static NativeMethods.ESafeErasePromptAnswer PromptCallback(NativeMethods.PROMPT_CALLBACK args)
        {
            // Cleared before asking, so remembering counts only if SetCbLockVolume is called
            // before this prompt's question returns.
            rememberDecision = false;

            if (args.iPromptReason == NativeMethods.ESafeErasePrompt.LockVolume)
            {
                if (MessageChannel.QuestionEventListenersExist)
                {
                    // The object name for the dialog text comes from the shared lookup list that
                    // StartProcessing built.
                    var objectName = GetXmlFileSystemObjectByDiskIdAndRegionId(args.iDiskId, args.iRegionId).ObjectName;

                    var dismountText = string.Format(Strings.DismountVolumeText, objectName);

                    var newArgs = new MessageChannel.QuestionEventArgs();
                    newArgs.QuestionParameters.Caption = Strings.UnlockDrive;
                    newArgs.QuestionParameters.MessageText = dismountText;
                    newArgs.QuestionParameters.ButtonRightText = Strings.Unlock;
                    newArgs.QuestionParameters.ButtonRightResult = Strings.Yes;
                    // Each keyboard shortcut is the first character of the matching localized
                    // abbreviation.
                    newArgs.QuestionParameters.ButtonRightResultChar = Strings.UnlockAbbreviation[0];
                    newArgs.QuestionParameters.ButtonMiddleText = Strings.Retry;
                    newArgs.QuestionParameters.ButtonMiddleResult = Strings.Retry;
                    newArgs.QuestionParameters.ButtonMiddleResultChar = Strings.RetryAbbreviation[0];
                    newArgs.QuestionParameters.ButtonLeftText = Strings.Ignore;
                    newArgs.QuestionParameters.ButtonLeftResult = Strings.Ignore;
                    newArgs.QuestionParameters.ButtonLeftResultChar = Strings.IgnoreAbbreviation[0];
                    newArgs.QuestionParameters.MessageIcon = MessageChannel.EIcon.Question;
                    newArgs.QuestionParameters.DefaultDialogResult = Strings.Yes;
                    newArgs.QuestionParameters.ShowRememberchk = true;

                    // AlwaysAsk shows the three-button dialog and maps Yes to Unlock, Ignore to
                    // Ignore, Retry to Retry and any other result to Ignore.
                    if (Settings.Default.CbLockVolume == "AlwaysAsk")
                    {
                        MessageChannel.SendQuestionEvent(newArgs, showMessageBox: true);

                        // With remembering on, the choice is written to the setting, so the next
                        // lock prompt is answered without a dialog. Retry writes AlwaysAsk, so the
                        // dialog still appears next time.
                        if (rememberDecision)
                        {
                            if (MessageChannel.PressedButtonResult == Strings.Yes)
                            {
                                Settings.Default.CbLockVolume = "AlwaysUnlock";
                                return NativeMethods.ESafeErasePromptAnswer.Unlock;
                            }
                            else if (MessageChannel.PressedButtonResult == Strings.Ignore)
                            {
                                Settings.Default.CbLockVolume = "AlwaysIgnore";
                                return NativeMethods.ESafeErasePromptAnswer.Ignore;
                            }
                            else if (MessageChannel.PressedButtonResult == Strings.Retry)
                            {
                                Settings.Default.CbLockVolume = "AlwaysAsk";
                                return NativeMethods.ESafeErasePromptAnswer.Retry;
                            }
                            else
                            {
                                return NativeMethods.ESafeErasePromptAnswer.Ignore;
                            }
                        }
                        else
                        {
                            if (MessageChannel.PressedButtonResult == Strings.Yes)
                            {
                            	return NativeMethods.ESafeErasePromptAnswer.Unlock;
                            }
                            else if (MessageChannel.PressedButtonResult == Strings.Ignore)
                            {
                            	return NativeMethods.ESafeErasePromptAnswer.Ignore;
                            }
                            else if (MessageChannel.PressedButtonResult == Strings.Retry)
                            {
                            	return NativeMethods.ESafeErasePromptAnswer.Retry;
                            } else {
                            	return NativeMethods.ESafeErasePromptAnswer.Ignore;
                            }
                        }
                    }
                    else if (Settings.Default.CbLockVolume == "AlwaysUnlock")
                    {
                        // AlwaysUnlock and AlwaysIgnore are answered without a dialog, and any
                        // other setting value falls through to Retry below.
                        return NativeMethods.ESafeErasePromptAnswer.Unlock;
                    }
                    else if (Settings.Default.CbLockVolume == "AlwaysIgnore")
                    {
                        return NativeMethods.ESafeErasePromptAnswer.Ignore;
                    }
                    else
                    {
                    	return NativeMethods.ESafeErasePromptAnswer.Retry;
                    }
                }
                else
                {
                    return NativeMethods.ESafeErasePromptAnswer.Ignore;
                }
            }

            return NativeMethods.ESafeErasePromptAnswer.Error;
        }

        /// <summary>
        /// Records the remember choice that PromptCallback reads after SendQuestionEvent returns.
        /// It must be called before that return to take effect, because PromptCallback clears the
        /// flag before asking.
        /// </summary>
        public static void SetCbLockVolume(bool remember)
        {
            rememberDecision = remember;
        }

        /// <summary>
        /// Maps the step flags to a single status text. It tests the flags in a fixed order and
        /// returns on the first one set, so AllDone wins over every other flag, and FreeSetFreeDone
        /// gives the same text as AllDone. It returns an empty string when no listed flag is set.
        /// </summary>
        private static string GetStatus(ServiceInterface.FreespaceWipingEventArgs args)
        {
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.AllDone) == NativeMethods.emProcessStepFwrain.AllDone)
            { return Strings.FreeSpaceErased; }
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.EnumTipsStart) == NativeMethods.emProcessStepFwrain.EnumTipsStart)
            { return Strings.EnumeratingClusterTips; }
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.ClusTipStart) == NativeMethods.emProcessStepFwrain.ClusTipStart)
            { return Strings.ClusterTipsEraseStart; }
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.SlackDelCurrComplete) == NativeMethods.emProcessStepFwrain.SlackDelCurrComplete)
            { return Strings.ErasingClusterTips; }
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.ClusTipDone) == NativeMethods.emProcessStepFwrain.ClusTipDone)
            { return Strings.FinishedDeletedClusterTips; }
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.EnumFatStart) == NativeMethods.emProcessStepFwrain.EnumFatStart)
            { return Strings.EnumeratingFATRecords; }
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.FatDelStart) == NativeMethods.emProcessStepFwrain.FatDelStart)
            { return Strings.FATStart; }
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.FatDel) == NativeMethods.emProcessStepFwrain.FatDel)
            { return Strings.ErasingFATRecords; }
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.FatDelCls) == NativeMethods.emProcessStepFwrain.FatDelCls)
            { return Strings.FATEraseComplete; }
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.EnumMftStart) == NativeMethods.emProcessStepFwrain.EnumMftStart)
            { return Strings.EnumeratingMFTRecords; }
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.MftDelStart) == NativeMethods.emProcessStepFwrain.MftDelStart)
            { return Strings.MFTStart; }
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.MftDel) == NativeMethods.emProcessStepFwrain.MftDel)
            { return Strings.ErasingMFTRecords; }
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.MftDelCls) == NativeMethods.emProcessStepFwrain.MftDelCls)
            { return Strings.MFTEraseComplete; }
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.FreeSetFreeStart) == NativeMethods.emProcessStepFwrain.FreeSetFreeStart)
            { return Strings.EnumeratingFreeSpace; }
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.DoneAndDo) == NativeMethods.emProcessStepFwrain.DoneAndDo)
            { return Strings.FreeSpaceEraseStarted; }
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.FreeSetFree) == NativeMethods.emProcessStepFwrain.FreeSetFree)
            { return Strings.ErasingFreeSpace; }
            if ((args.eProcessStep & NativeMethods.emProcessStepFwrain.FreeSetFreeDone) == NativeMethods.emProcessStepFwrain.FreeSetFreeDone)
            { return Strings.FreeSpaceErased; }

            return string.Empty;
        }

        #endregion

        #endregion



        /// <summary>
        /// Built once from the configured language when the type is initialized; the callbacks
        /// compare against it and apply it again to their thread.
        /// </summary>
        private static readonly CultureInfo CurrentCulture = new CultureInfo(SettingsClass.Language);
    }
}
