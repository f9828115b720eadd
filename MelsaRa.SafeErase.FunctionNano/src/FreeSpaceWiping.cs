/*
 * Wipes free disk space, cluster tips and file-system records through native service calls, and
 * turns the native progress callbacks into UI and report events. StartProcessing stores the task's
 * targets in static state, groups them by disk and hands one worker item per disk group to the
 * worker manager. Each item's Start walks its objects and calls ServiceInterface.EraseFreespace
 * for each one. While that runs, the native side calls FreeSpaceWipingCallback for progress and
 * cancel checks, and PromptCallback when a volume must be unlocked. Both callbacks are static and
 * read the shared target list and the per-disk stop list. StartProcessing must therefore run
 * before a callback can resolve an object name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using MelsaRa.SafeErase.FunctionNano.Configuration;
using MelsaRa.SafeErase.FunctionNative;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.Lib;
using static MelsaRa.SafeErase.FunctionNative.NativeMethods;
using XmlFileSystemObject = MelsaRa.SafeErase.FunctionNano.XmlLists.XmlFileSystemObject;

namespace MelsaRa.SafeErase.FunctionNano
{
    /// <summary>
    ///     This is the main part for the secure logical free space wiping
    /// </summary>
    public class FreeSpaceWiping : IWorkerItem
    {
        /// <summary>
        /// Set once from SharedConfig when the type is initialised. StartProcessing and the
        /// progress callback both assign it as the thread's UI culture, so the Strings resources
        /// come out in the configured language.
        /// </summary>
        private static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;

        /// <summary>
        ///     Initializes a new instance of the <see cref="FreeSpaceWiping" /> class.
        /// </summary>
        /// <param name="objectToDelete">The object to delete.</param>
        /// <param name="eraseMethod">The eraseMethod method.</param>
        /// <param name="analyseOnly">if set to <c>true</c> [analyse only].</param>
        internal FreeSpaceWiping(IEnumerable<XmlFileSystemObject> objectToDelete, ESafeEraseMethode eraseMethod, bool analyseOnly)
        {
            _objectToDelete = objectToDelete;
            _eraseMethod = eraseMethod;
            _analyseOnly = analyseOnly;
            // The native callbacks live in static ServiceInterface fields. Every construction
            // writes the same two static methods there, so building one item per disk group leaves
            // one consistent registration.
            ServiceInterface._freespaceWipingCallback = FreeSpaceWipingCallback;
            ServiceInterface._userPrompt = PromptCallback;
        }

        /// <summary>
        /// Full target list of the current run, shared by all worker items. The callbacks search it
        /// to map a disk and region id back to an object name. Each StartProcessing call replaces
        /// it.
        /// </summary>
        private static IEnumerable<XmlFileSystemObject> _objectDictionary;

        private readonly bool _analyseOnly;
        private readonly ESafeEraseMethode _eraseMethod;

        private readonly IEnumerable<XmlFileSystemObject> _objectToDelete;

        /// <summary>
        /// Disk ids that have already received the single stop answer after a stop request. Each
        /// StartProcessing call recreates it empty, and it is null until the first call.
        /// </summary>
        private static List<int> _stopProcessingSentToDisk;

        /// <summary>
        ///     Starts the free space wiping for the objects of this worker item.
        /// </summary>
        public void Start()
        {
            // Processes only the disk group this item was built with, using the erase method and
            // analyse flag captured in the constructor.
            FreeSpaceEraseOnObjects(_objectToDelete, _eraseMethod, _analyseOnly);
        }

        /// <summary>
        /// Both events are static and raised with a null sender. Subscribers see progress from
        /// every disk through one handler and must tell disks apart by DiskId.
        /// </summary>
        internal static event EventHandler<ExecutionEventArgs> FreeSpaceWipingChangedState;
        internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

        /// <summary>
        ///     The main process method for all files and folders which are going to be wiped.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <param name="engineMethod">The data wiping methode to remove free space.</param>
        /// <param name="analyzeOnly">if set to <c>true</c> [analyze only].</param>
        public static void StartProcessing(BaseTask task, ESafeEraseMethode engineMethod, bool analyzeOnly)
        {
            // Static state is set before the empty check. Even an empty task therefore replaces
            // the target list and clears the stop list left by an earlier run.
            _objectDictionary = task.PredefinedAndUserTargetObjects;
            _stopProcessingSentToDisk = new List<int>();
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            if (task.PredefinedAndUserTargetObjects.Count() == 0) return;
            // One worker item per disk group. For targets on disks 0 and 1, the grouping has two
            // entries and two FreeSpaceWiping items are queued, each with the same method and
            // analyse flag.
            var grouped = Controller.GroupXmlFileSystemObjectsByDisk(task.PredefinedAndUserTargetObjects);
            var freeSpaceWipingList = grouped.Select(item => new FreeSpaceWiping(item.Value, engineMethod, analyzeOnly)).Cast<IWorkerItem>().ToList();
            // The worker manager receives the item list together with the limit from
            // Constants.GetMaxActionPossibleOneTime().
            Workermanager.StartExecution(Constants.GetMaxActionPossibleOneTime(), freeSpaceWipingList);
        }

        /// <summary>
        ///     Frees the space erase on objects.
        /// </summary>
        /// <param name="objectsToProcess">The list.</param>
        /// <param name="method">The method.</param>
        /// <param name="analyzeOnly">if set to <c>true</c> [analyze only].</param>
        private static void FreeSpaceEraseOnObjects(IEnumerable<XmlFileSystemObject> objectsToProcess, ESafeEraseMethode method, bool analyzeOnly)
        {
            foreach (var itemToProcess in objectsToProcess)
            {
                // Uses continue rather than break. After a stop request the remaining objects are
                // still enumerated, but they get no log line and no EraseFreespace call.
                if (MessageChannel.StopProcessingRequested) continue;
                ServiceInterface.WriteToLog($"processing object {itemToProcess.ObjectName} DnR:{itemToProcess.DriveNumber} PNR:{itemToProcess.RegionNumber}");

                // The native call is made only when at least one of the three erase options is on.
                // With all three off, the object is reported as ignored instead.
                if (FreeSpaceWipingTask.Parameter.EraseClusterTips || FreeSpaceWipingTask.Parameter.EraseFreeSpace || FreeSpaceWipingTask.Parameter.EraseMFTRecords)
                {
                    uint diskNumber = (uint)itemToProcess.DiskId;
                    uint regionId = (uint)itemToProcess.RegionNumber;
                    bool clusterTips = FreeSpaceWipingTask.Parameter.EraseClusterTips;
                    bool mftRecords = FreeSpaceWipingTask.Parameter.EraseMFTRecords;
                    bool freeSpace = FreeSpaceWipingTask.Parameter.EraseFreeSpace;
                    bool useSolid = SharedConfig.UserSettings.UseSolid;
                    ErrorReport.Breadcrumb($"EraseFreespace({diskNumber}, {regionId}) {itemToProcess.ObjectName}: analyzeOnly={analyzeOnly}, clusterTips={clusterTips}, mftRecords={mftRecords}, freeSpace={freeSpace}, method={method}, solid={useSolid}");
                    // The last argument is the inverse of the UseSolid setting. The boolean result
                    // is only written to the breadcrumb; progress, errors and completion are
                    // reported through the registered callbacks.
                    bool result = ServiceInterface.EraseFreespace(diskNumber, regionId, analyzeOnly, clusterTips, mftRecords, freeSpace, method, !useSolid);
                    ErrorReport.Breadcrumb($"EraseFreespace({diskNumber}, {regionId}) returned {result}");
                }
                else
                {
                    // Report entry with size 0 and the ignored-on-clean text, tied to the object's
                    // disk.
                    var args = new InsertItemsIntoReportEventArgs(
                        itemToProcess.ObjectName,
                        0,
                        Strings.WillBeIgnoredOnClean,
                        itemToProcess.DiskId);
                    InsertItemsIntoReport?.Invoke(null, args);

                    // This informational hint is raised once for each object that reaches this
                    // branch, and only when a question listener exists.
                    if (MessageChannel.QuestionEventListenersExist)
                        MessageChannel.SendQuestionEvent(
                            new MessageChannel.QuestionEventArgs
                            {
                                QuestionParameters =
                                {
                                    Caption = Strings.Hint,
                                    MessageText = Strings.SkipFreeSpaceWiping,
                                    ButtonRightText = Strings.OK,
                                    ButtonRightResult = Strings.OK,
                                    MessageIcon = MessageChannel.EIcon.Info,
                                    DefaultDialogResult = Strings.OK
                                }
                            }, true);
                }
            }
        }

        /// <summary>
        /// Finds the target for a native callback. Items are scanned in list order, and the first
        /// item on the disk that has either the exact region or region -1 (whole drive) wins.
        /// Example: with [disk 1 region -1, disk 1 region 2], asking for (1, 2) returns the region
        /// -1 item because it comes first. (1, 5) also returns it, and (2, 0) returns null. The
        /// result is null before StartProcessing has set the list.
        /// </summary>
        private static XmlFileSystemObject GetXmlFileSystemObjectByDiskIdAndRegionId(int diskId, int regionId)
        {
            if (_objectDictionary != null)
            {
                foreach (var item in _objectDictionary)
                {
                    bool diskMatchFound = item.DiskId == diskId;
                    bool regionMatchFound = item.RegionId == regionId;
                    if (diskMatchFound)
                    {
                        if (regionMatchFound) return item;

                        if (item.RegionId == -1) return item; // global task for whole drive
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The native engine calls this for progress and cancel polling. Returning 0 asks it to
        /// stop; returning 1 lets it continue.
        /// </summary>
        private static int FreeSpaceWipingCallback(ServiceInterface.FreespaceWipingEventArgs args)
        {
            // Callbacks can arrive on a thread whose UI culture was not set here. Resetting it
            // keeps the Strings lookups below in the configured language.
            if (!ReferenceEquals(Thread.CurrentThread.CurrentUICulture, CurrentCulture))
            {
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }

            // An immediate stop answers 0 on every callback. A normal stop answers 0 only once per
            // disk: the first callback for disk 3 records 3 and returns 0, and later callbacks for
            // disk 3 fall through and are processed normally. If StartProcessing never ran, the
            // list is null, nothing is recorded, and every callback under a normal stop returns 0.
            if (MessageChannel.StopProcessingRequested)
            {
                if (MessageChannel.ImmediateStopRequested)
                    return 0;

                if (!MessageChannel.ImmediateStopRequested)
                    if (_stopProcessingSentToDisk?.Contains(args.diskId) != true)
                    {
                        _stopProcessingSentToDisk?.Add(args.diskId); // send stop processing once for all objects
                        return 0; // request stop processing
                    }
            }

            // Cancel-only polls return at once, without building any event data.
            if (args.checkForCancelOnly == 1) return 1; // no further information needed, execution may continue

            var itemToProcess = GetXmlFileSystemObjectByDiskIdAndRegionId(args.diskId, args.regionId);
            // A fresh event object is built on every callback, so ObjectName, ErrMsg and Itemcount
            // hold only what this call sets. timeRemain is taken as seconds: 90 becomes a span of
            // 1 minute 30 seconds before Helper formats it.
            var eventArgs = new ExecutionEventArgs(FreeSpaceWipingTask.Instance)
            {
                Result = args.isErrorOccurred == 0,
                RemainingTime = Helper.GetFormatedTimeString(new TimeSpan(0, 0, 0, args.timeRemain)),
                ProgressInPercent = args.progress,
                Status = GetStatus(args),
                TotalBytesToDo = args.totalBytesA,
                DiskId = args.diskId
            };

            // Both pass counters at zero means there is no pass information. Otherwise, values
            // such as 2 and 3 are formatted through Strings.NOfM.
            if (args.passCurrent == 0 && args.passTotal == 0)
                eventArgs.Pass = string.Empty;
            else
                eventArgs.Pass = string.Format(Strings.NOfM, args.passCurrent, args.passTotal);


            // On the error path, the log row names the cluster tip file when one is given
            // ("Status: file ErrMsg"), otherwise "Status: ErrMsg". The report entry uses the file
            // name or the status. The event is marked finished with Result false, and the method
            // returns 1 without running the step handling below.
            if (args.isErrorOccurred > 0)
            {
                eventArgs.ErrMsg = ManagedMethods.GetWin32ErrMsg(args.win32Error);

                eventArgs.DatagridViewLogRowMessage = !string.IsNullOrEmpty(args.clusterTipFileName) ? eventArgs.Status + ": " + args.clusterTipFileName + " " + eventArgs.ErrMsg : eventArgs.Status + ": " + eventArgs.ErrMsg;


                var insertItemsIntoReportEventArgs =
                    new InsertItemsIntoReportEventArgs(string.IsNullOrEmpty(args.clusterTipFileName) ? eventArgs.Status : args.clusterTipFileName, 0, eventArgs.ErrMsg, args.diskId);
                InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);

                eventArgs.ExecutionFinished = true;
                FreeSpaceWipingChangedState?.Invoke(null, eventArgs);
                return 1;
            }

            // When FilesystemDeletionStarted is set, both lines run and the log row ends up as
            // object name, colon, status, because the later assignment wins.
            if (args.eProcessStep.HasFlag(EProcessingStep.FilesystemDeletionStarted)) eventArgs.DatagridViewLogRowMessage = eventArgs.Status + " " + itemToProcess?.ObjectName;
            if (args.eProcessStep.HasFlag(EProcessingStep.FilesystemDeletionStarted)) eventArgs.DatagridViewLogRowMessage = itemToProcess?.ObjectName + ": " + eventArgs.Status;

            // Flags are tested independently and in this order. When several are set in one
            // callback, each matching block runs, and the last block that writes
            // DatagridViewLogRowMessage or Itemcount decides the value.
            if (args.eProcessStep.HasFlag(EProcessingStep.ClusterTipsEraseStart))
            {
                eventArgs.NameOfFileSystemObject = Strings.Clusters;
                eventArgs.DatagridViewLogRowMessage = eventArgs.Status + " " + itemToProcess?.ObjectName;
            }

            // Each cluster tip file reported by the engine gets its own report line and becomes
            // the event's object name.
            if (args.eProcessStep.HasFlag(EProcessingStep.ErasingClusterTips))
            {
                if (!string.IsNullOrEmpty(args.clusterTipFileName))
                {
                    // Earlier in this call, ErrMsg is assigned only on the error path, which has
                    // already returned. The text here is therefore the securely-deleted message.
                    if (eventArgs.ErrMsg == null)
                    {
                        eventArgs.ErrMsg = Strings.SecurelyDeleted;
                    }
                    var insertItemsIntoReportEventArgs = new InsertItemsIntoReportEventArgs(args.clusterTipFileName, 0, eventArgs.ErrMsg, args.diskId);
                    InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);
                    eventArgs.ObjectName = args.clusterTipFileName;
                }

                eventArgs.DatagridViewLogRowMessage = eventArgs.Status + " " + eventArgs.ObjectName;
                // Counts are formatted with group separators. For example, 1234567 and 2000000
                // become 1,234,567 and 2,000,000 when the thread's formatting culture groups with
                // commas.
                eventArgs.Itemcount = string.Format(Strings.NOfM, args.clusterTipFileCurr.ToString("#,##0"), args.clusterTipFileTotal.ToString("#,##0"));
            }

            if (args.eProcessStep.HasFlag(EProcessingStep.FATStart))
            {
                eventArgs.DatagridViewLogRowMessage = eventArgs.Status + " " + itemToProcess?.ObjectName;
                eventArgs.NameOfFileSystemObject = Strings.FileSystemRecords;
            }

            if (args.eProcessStep.HasFlag(EProcessingStep.ErasingFATRecords))
            {
                eventArgs.DatagridViewLogRowMessage = eventArgs.Status + " " + itemToProcess?.ObjectName;
                // The record counter is shown only once a total is known. With a total of zero,
                // Itemcount stays unset.
                if (args.freeFSRecordTotal > 0)
                    eventArgs.Itemcount = string.Format(Strings.NOfM, args.freeFSRecordCurr.ToString("#,##0"), args.freeFSRecordTotal.ToString("#,##0"));
            }

            if (args.eProcessStep.HasFlag(EProcessingStep.FATEraseComplete))
            {
                eventArgs.ObjectName = itemToProcess?.ObjectName ?? string.Empty;
                eventArgs.DatagridViewLogRowMessage = eventArgs.Status + " " + eventArgs.ObjectName;
                // Summary report line for erased FAT records, sized by freeFSTotalBytesE.
                var insertItemsIntoReportEventArgs = new InsertItemsIntoReportEventArgs(Strings.DeletedFatRecords, args.freeFSTotalBytesE, Strings.SecurelyDeleted, args.diskId);
                InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);
            }

            if (args.eProcessStep.HasFlag(EProcessingStep.MFTStart))
            {
                eventArgs.DatagridViewLogRowMessage = eventArgs.Status + " " + itemToProcess?.ObjectName;
                eventArgs.NameOfFileSystemObject = Strings.FileSystemRecords;
            }

            if (args.eProcessStep.HasFlag(EProcessingStep.ErasingMFTRecords))
            {
                eventArgs.DatagridViewLogRowMessage = eventArgs.Status + " " + itemToProcess?.ObjectName;
                // ObjectName may be null here when no target matched the disk and region.
                eventArgs.ObjectName = itemToProcess?.ObjectName;
                if (args.freeFSRecordTotal > 0)
                    eventArgs.Itemcount = string.Format(Strings.NOfM, args.freeFSRecordCurr.ToString("#,##0"), args.freeFSRecordTotal.ToString("#,##0"));
            }

            if (args.eProcessStep.HasFlag(EProcessingStep.MFTEraseComplete))
            {
                eventArgs.DatagridViewLogRowMessage = eventArgs.Status + " " + itemToProcess?.ObjectName;
                eventArgs.ObjectName = itemToProcess?.ObjectName;
                // Summary report line for erased MFT records, sized by the same freeFSTotalBytesE
                // field as the FAT summary.
                var insertItemsIntoReportEventArgs = new InsertItemsIntoReportEventArgs(Strings.DeletedMFTRecords, args.freeFSTotalBytesE, Strings.SecurelyDeleted, args.diskId);
                InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);
            }

            if (args.eProcessStep.HasFlag(EProcessingStep.FreeSpaceEraseStarted))
            {
                eventArgs.DatagridViewLogRowMessage = eventArgs.Status + " " + itemToProcess?.ObjectName;
                eventArgs.NameOfFileSystemObject = Strings.Clusters;
            }

            if (args.eProcessStep.HasFlag(EProcessingStep.ErasingFreeSpace))
            {
                eventArgs.DatagridViewLogRowMessage = eventArgs.Status + " " + itemToProcess?.ObjectName;
                eventArgs.ObjectName = itemToProcess?.ObjectName;
                // The cluster counter is shown only when the engine reports a nonzero total.
                if (args.freeSpaceClusterTotal > 0)
                    eventArgs.Itemcount = string.Format(Strings.NOfM, args.freeSpaceClusterCurr.ToString("#,##0"), args.freeSpaceClusterTotal.ToString("#,##0"));
            }

            if (args.eProcessStep.HasFlag(EProcessingStep.FreeSpaceErased))
            {
                eventArgs.DatagridViewLogRowMessage = eventArgs.Status + " " + itemToProcess?.ObjectName;
                // This step shows the file-system record counters, not the cluster counters used
                // while erasing free space.
                if (args.freeFSRecordTotal > 0)
                    eventArgs.Itemcount = string.Format(Strings.NOfM, args.freeFSRecordCurr.ToString("#,##0"), args.freeFSRecordTotal.ToString("#,##0"));

                // A report line is written only if a block earlier in this same call set
                // ObjectName, because the event object is new on each callback.
                if (eventArgs.ObjectName != string.Empty && eventArgs.ObjectName != null)
                {
                    var insertItemsIntoReportEventArgs = new InsertItemsIntoReportEventArgs(eventArgs.ObjectName, args.freeClusterTotalBytesE, Strings.FreeSpaceErased, args.diskId);
                    InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);
                }
            }

            // Completion forces 100 percent, clears the remaining time and marks the run finished.
            // A report line is added even when the object name is empty.
            if (args.eProcessStep.HasFlag(EProcessingStep.StepCompleted))
            {
                eventArgs.DatagridViewLogRowMessage = eventArgs.Status + " " + itemToProcess?.ObjectName;
                eventArgs.ProgressInPercent = 100;
                eventArgs.ExecutionFinished = true;
                eventArgs.RemainingTime = string.Empty;
                var insertItemsIntoReportEventArgs = new InsertItemsIntoReportEventArgs(eventArgs.ObjectName ?? string.Empty, args.freeClusterTotalBytesE, Strings.FreeSpaceErased, args.diskId);
                InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);
            }

            // Every callback that was neither an error nor a cancel poll ends here, with one state
            // event and a continue answer.
            FreeSpaceWipingChangedState?.Invoke(null, eventArgs);
            return 1;
        }

        /// <summary>
        /// Answers the native engine's prompts. Only the Unlock reason is handled; any other reason
        /// returns Invalid, and without a question listener the answer is Ignore.
        /// </summary>
        private static ESafeErasePromptAnswer PromptCallback(PROMPT_CALLBACK args)
        {
            // Cleared before asking so a remembered choice from an earlier prompt is not reused.
            // It is read after SendQuestionEvent, so a choice is stored only if
            // SetCbLockVolume(true) runs before that question returns.
            rememberDecision = false;
            if (args.iPromptReason == ESafeErasePrompt.Unlock)
            {
                if (MessageChannel.QuestionEventListenersExist)
                {
                    var itemToProcess = GetXmlFileSystemObjectByDiskIdAndRegionId(args.iDiskId, args.iRegionId);

                    // The object name falls back to an empty string when no target matches the
                    // disk and region of the prompt.
                    var msg = string.Format(Strings.DismountVolumeText, itemToProcess?.ObjectName ?? string.Empty);

                    var e = new MessageChannel.QuestionEventArgs
                    {
                        QuestionParameters =
                        {
                            Caption = Strings.UnlockDrive,
                            MessageText = msg,
                            ButtonRightText = Strings.Unlock,
                            ButtonRightResult = Strings.Yes,
                            ButtonRightResultChar = Strings.UnlockAbbreviation[0],
                            ButtonMiddleText = Strings.Retry,
                            ButtonMiddleResult = Strings.Retry,
                            ButtonMiddleResultChar = Strings.RetryAbbreviation[0],
                            ButtonLeftText = Strings.Ignore,
                            ButtonLeftResult = Strings.Ignore,
                            ButtonLeftResultChar = Strings.IgnoreAbbreviation[0],
                            MessageIcon = MessageChannel.EIcon.Question,
                            DefaultDialogResult = Strings.Yes,
                            ShowRememberchk = true
                        }
                    };

                    // The stored setting decides the answer. AlwaysAsk shows the dialog,
                    // AlwaysUnlock and AlwaysIgnore answer without asking, and any other value
                    // answers Retry.
                    if (SharedConfig.UserSettings.CbLockVolume == "AlwaysAsk")
                    {
                        MessageChannel.SendQuestionEvent(e, true);
                        // With remember checked, Yes is stored as AlwaysUnlock and Ignore as
                        // AlwaysIgnore, so later prompts skip the dialog; Retry keeps AlwaysAsk.
                        // An unrecognised button result answers Ignore in both branches and stores
                        // nothing.
                        if (rememberDecision)
                        {
                            if (MessageChannel.PressedButtonResult == Strings.Yes)
                            {
                                SharedConfig.UserSettings.CbLockVolume = "AlwaysUnlock";
                                return ESafeErasePromptAnswer.Unlocked;
                            }

                            if (MessageChannel.PressedButtonResult == Strings.Ignore)
                            {
                                SharedConfig.UserSettings.CbLockVolume = "AlwaysIgnore";
                                return ESafeErasePromptAnswer.Ignore;
                            }

                            if (MessageChannel.PressedButtonResult == Strings.Retry)
                            {
                                SharedConfig.UserSettings.CbLockVolume = "AlwaysAsk";
                                return ESafeErasePromptAnswer.Retry;
                            }

                            return ESafeErasePromptAnswer.Ignore;
                        }
                        else
                        {
                            if (MessageChannel.PressedButtonResult == Strings.Yes)
                            {
                                return ESafeErasePromptAnswer.Unlocked;
                            }

                            if (MessageChannel.PressedButtonResult == Strings.Ignore)
                            {
                                return ESafeErasePromptAnswer.Ignore;
                            }

                            if (MessageChannel.PressedButtonResult == Strings.Retry)
                            {
                                return ESafeErasePromptAnswer.Retry;
                            }

                            return ESafeErasePromptAnswer.Ignore;
                        }
                    }
                    else if (SharedConfig.UserSettings.CbLockVolume == "AlwaysUnlock")
                    {
                        return ESafeErasePromptAnswer.Unlocked;
                    }
                    else if (SharedConfig.UserSettings.CbLockVolume == "AlwaysIgnore")
                    {
                        return ESafeErasePromptAnswer.Ignore;
                    }
                    else return ESafeErasePromptAnswer.Retry;
                }

                else
                    return ESafeErasePromptAnswer.Ignore;
            }

            else
                return ESafeErasePromptAnswer.Invalid;

        }

        /// <summary>
        /// Set by SetCbLockVolume and read by PromptCallback. Being static, it is one value shared
        /// by all prompts on all disks.
        /// </summary>
        static bool rememberDecision = false;

        /// <summary>
        /// Records whether the remember box was checked for the prompt currently being answered.
        /// </summary>
        public static void SetCbLockVolume(bool remember)
        {
            rememberDecision = remember;
        }

        /// <summary>
        /// Maps the step flags to one status text. The checks run in a fixed order and the first
        /// set flag wins, so a value with both StepCompleted and ErasingFreeSpace gives the erased
        /// text. Returns an empty string when none of the listed flags is set.
        /// </summary>
        private static string GetStatus(ServiceInterface.FreespaceWipingEventArgs args)
        {
            if (args.eProcessStep.HasFlag(EProcessingStep.StepCompleted))
                return Strings.FreeSpaceErased;

            if (args.eProcessStep.HasFlag(EProcessingStep.FilesystemDeletionStarted))
                return Strings.EnumeratingClusterTips;

            if (args.eProcessStep.HasFlag(EProcessingStep.ClusterTipsEraseStart))
                return Strings.ClusterTipsEraseStart;

            if (args.eProcessStep.HasFlag(EProcessingStep.ErasingClusterTips))
                return Strings.ErasingClusterTips;

            if (args.eProcessStep.HasFlag(EProcessingStep.ClusterTipsEraseComplete))
                return Strings.FinishedDeletedClusterTips;

            if (args.eProcessStep.HasFlag(EProcessingStep.EnumeratingFATStarted))
                return Strings.EnumeratingFATRecords;

            if (args.eProcessStep.HasFlag(EProcessingStep.FATStart))
                return Strings.FATStart;

            if (args.eProcessStep.HasFlag(EProcessingStep.ErasingFATRecords))
                return Strings.ErasingFATRecords;

            if (args.eProcessStep.HasFlag(EProcessingStep.FATEraseComplete))
                return Strings.FATEraseComplete;

            if (args.eProcessStep.HasFlag(EProcessingStep.EnumeratingMFTStarted))
                return Strings.EnumeratingMFTRecords;

            if (args.eProcessStep.HasFlag(EProcessingStep.MFTStart))
                return Strings.MFTStart;

            if (args.eProcessStep.HasFlag(EProcessingStep.ErasingMFTRecords))
                return Strings.ErasingMFTRecords;

            if (args.eProcessStep.HasFlag(EProcessingStep.MFTEraseComplete))
                return Strings.MFTEraseComplete;

            if (args.eProcessStep.HasFlag(EProcessingStep.EnumeratingFreeSpaceStarted))
                return Strings.EnumeratingFreeSpace;

            if (args.eProcessStep.HasFlag(EProcessingStep.FreeSpaceEraseStarted))
                return Strings.FreeSpaceEraseStarted;

            if (args.eProcessStep.HasFlag(EProcessingStep.ErasingFreeSpace))
                return Strings.ErasingFreeSpace;

            if (args.eProcessStep.HasFlag(EProcessingStep.FreeSpaceErased))
                return Strings.FreeSpaceErased;

            return string.Empty;
        }
    }
}
