/*
 * Runs free-space wiping over a task's partitions and turns the native engine's progress and
 * prompt callbacks into events for the UI and the report. StartProcessing stores the task's
 * targets in static fields, groups them by disk and hands one FreeSpaceWiping worker per disk
 * group to WorkerManager. Each worker's Start walks its group and calls
 * ServiceInterface.EraseFreespace for every partition. The constructor registers
 * FreeSpaceWipingCallback and PromptCallback on ServiceInterface, and both read the static state
 * that StartProcessing set up: the target list, the disks already told to stop and the set of
 * partitions that already have a summary row. StartProcessing must therefore run before any
 * callback arrives, and that static state is shared by all workers of a run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Orchestration.Threading;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;
using Helper = MelsaRa.SafeErase.Function.Utilities.Helper;

namespace MelsaRa.SafeErase.Function.Orchestration.Commands
{
    /// <summary>
    /// Class interface between SafeErase.Function-Assembly and SafeErase.FreespaceWiping
    /// </summary>
    public class FreeSpaceWiping : IWorkerItem
    {
        /// <summary>
        /// Captured once from SharedConfig when the type initialises. It is applied to the calling
        /// thread and to each callback thread, and it formats byte counts in the summary name.
        /// </summary>
        private static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;
        /// <summary>
        /// Full target list of the current task, set by StartProcessing.
        /// GetXmlFileSystemObjectByDiskIdAndRegionId searches it to map a callback's disk and
        /// region ids back to a target. Before the first run it is null and the lookup returns
        /// null.
        /// </summary>
        private static IEnumerable<EraseTarget> _objectDictionary;
        /// <summary>
        /// Disk ids that have already had one stop answer (false) returned while a normal stop was
        /// pending. It is recreated for each run and is null before the first one, which is why the
        /// callback reaches it through ?. only.
        /// </summary>
        private static List<int> _stopProcessingSentToDisk;
        /// <summary>
        /// Guards every read and replacement of _reportedFreeSpaceSummaryKeys.
        /// </summary>
        private static readonly object ReportSummaryLock = new object();
        /// <summary>
        /// Holds "diskId:regionId" keys of partitions whose free-space summary row has already been
        /// inserted, so each partition gets at most one such row per run.
        /// </summary>
        private static HashSet<string> _reportedFreeSpaceSummaryKeys;
        /// <summary>
        /// Written by SetCbLockVolume and reset at the start of each prompt. PromptCallback reads
        /// it after SendQuestionEvent returns to decide whether the answer is saved to the user
        /// settings.
        /// </summary>
        private static bool rememberDecision;

        /// <summary>
        /// Per-worker settings: the disk group this worker processes, and the erase method and
        /// analyse flag passed on to the engine.
        /// </summary>
        private readonly bool _analyseOnly;
        private readonly EraseMethod _eraseMethod;
        private readonly IEnumerable<EraseTarget> _objectToDelete;

        /// <summary>
        /// Besides storing its arguments, every instance assigns the same two static methods as
        /// ServiceInterface callbacks. Creating several workers therefore leaves one registration,
        /// shared by all of them.
        /// </summary>
        internal FreeSpaceWiping(IEnumerable<EraseTarget> objectToDelete, EraseMethod eraseMethod, bool analyseOnly)
        {
            _objectToDelete = objectToDelete;
            _eraseMethod = eraseMethod;
            _analyseOnly = analyseOnly;
            ServiceInterface._freespaceWipingCallback = FreeSpaceWipingCallback;
            ServiceInterface._userPrompt = PromptCallback;
        }

        /// <summary>
        /// Wird von der WorkerManager-Klasse aufgerufen
        /// </summary>
        public void Start()
        {
            // Handles only this worker's disk group, with the settings captured at construction.
            FreeSpaceEraseOnObjects(_objectToDelete, _eraseMethod, _analyseOnly);
        }

        /// <summary>
        /// Both events are static and are raised with a null sender. Subscribers must use the event
        /// args, such as DiskId, to tell disks apart.
        /// </summary>
        internal static event EventHandler<ExecutionEventArgs> FreeSpaceWipingChangedState;
        internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

        /// <summary>
        /// Löschungen im Freespace einer Festplatte ausführen
        /// </summary>        
        public static void StartProcessing(BaseTask task, EraseMethod engineMethod, bool analyzeOnly)
        {
            // Stored before the empty check, so even an empty task replaces the previous run's
            // target list used for callback lookups.
            _objectDictionary = task.PredefinedAndUserEraseTargets;
            // Reset per run so that a stop answer sent to a disk in an earlier run does not carry
            // over.
            _stopProcessingSentToDisk = new List<int>();
            // Replaced under the same lock that InsertFreeSpaceSummaryIntoReport uses, so a new
            // run starts with no partitions marked as summarised.
            lock (ReportSummaryLock)
            {
                _reportedFreeSpaceSummaryKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            // Only affects the thread calling StartProcessing. FreeSpaceWipingCallback sets the
            // same culture again on whatever thread it runs on.
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;

            // With no targets no workers are created and nothing runs. The static fields above are
            // still reset.
            if (!task.PredefinedAndUserEraseTargets.Any())
                return;

            // Multi-threaded code execution
            var groups = Controller.GroupEraseTargetsByDisk(task.PredefinedAndUserEraseTargets);

            // Each group value holds the targets of one disk, so each worker, and thus each
            // concurrent execution, covers exactly one disk.
            var workers = new List<IWorkerItem>();
            foreach (var item in groups)
                workers.Add(new FreeSpaceWiping(item.Value, engineMethod, analyzeOnly));

            // WorkerManager runs the workers with at most the number of concurrent actions that
            // Constants allows.
            WorkerManager.StartExecution(Constants.GetMaxActionPossibleOneTime(), workers);
        }

        /// <summary>
        /// Ausführung aller Löschungen im Freespace
        /// </summary>        
        private static void FreeSpaceEraseOnObjects(IEnumerable<EraseTarget> objectsToProcess, EraseMethod method, bool analyzeOnly)
        {
            // Targets are handled one after another within this disk's group.
            foreach (var currentXmlFileSystemObject in objectsToProcess)
            {
                // Uses continue rather than break, so after a stop request the remaining targets
                // are still walked but none is started.
                if (MessageChannel.StopProcessingRequested)
                    continue;

                // Freespace wiping is only valid for partitions
                if (!(currentXmlFileSystemObject is PartitionTarget item))
                {
                    // Only PartitionTarget carries the disk and region ids the engine needs. Any
                    // other target is logged and skipped.
                    ServiceInterface.WriteToLog("Skipping non-partition target: " + currentXmlFileSystemObject.DisplayName);
                    continue;
                }
                // The override is scoped to this partition. For example, with SolidErase on and a
                // three-pass method, an SSD partition is wiped with MsFFP, while the next HDD
                // partition in the same group still gets the three-pass method.
                var tmpMethod = method;
                if (SharedConfig.UserSettings.SolidErase && method != EraseMethod.MsFFP && item.DiskType == Browser.Configuration.Models.XmlDiskType.SSD)
                {
                    tmpMethod = EraseMethod.MsFFP;
                }

                // Logs the drive and region numbers. Note that the engine call below uses DiskId
                // and RegionId instead.
                ServiceInterface.WriteToLog($"processing object {item.DisplayName} DnR:{item.DriveNumber} PNR:{item.RegionNumber}");

                // The engine is called only if at least one of the three parts is enabled. The
                // flags are passed in the order cluster tips, MFT records, free space, which
                // differs from the order of this condition. If none is enabled, the partition gets
                // a report row marking it as ignored instead.
                if (FreeSpaceWipingTask.Parameter.EraseClusterTips
                    || FreeSpaceWipingTask.Parameter.EraseFreeSpace
                    || FreeSpaceWipingTask.Parameter.EraseMFTRecords)
                {
                    ServiceInterface.EraseFreespace
                    (
                        item.DiskId,
                        item.RegionId,
                        (int)tmpMethod,
                        analyzeOnly,
                        FreeSpaceWipingTask.Parameter.EraseClusterTips,
                        FreeSpaceWipingTask.Parameter.EraseMFTRecords,
                        FreeSpaceWipingTask.Parameter.EraseFreeSpace
                    );
                }
                else
                {
                    // Für Partitionslöschung logischen Eintrag erstellen
                    var arg = new InsertItemsIntoReportEventArgs
                        (item.DisplayName, 0, Strings.WillBeIgnoredOnClean, item.DiskId);
                    // The row has size 0 and is keyed by the partition's DiskId.
                    InsertItemsIntoReport?.Invoke(null, arg);

                    // The informational dialog is only sent when some listener can show it.
                    // Without listeners only the report row is produced.
                    if (MessageChannel.QuestionEventListenersExist)
                    {
                        var args = new MessageChannel.QuestionEventArgs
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
                        };
                        MessageChannel.SendQuestionEvent(args, true);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first partition in the task list that has the given disk id and either the
        /// exact region id or region -1. List order decides the outcome: for [disk 2 region -1,
        /// disk 2 region 3], a lookup of (2, 3) returns the first entry. The method returns null if
        /// nothing matches or no run has started.
        /// </summary>
        private static EraseTarget GetXmlFileSystemObjectByDiskIdAndRegionId(int diskId, int regionId)
        {
            if (_objectDictionary == null)
                return null;

            foreach (var item in _objectDictionary)
            {
                if (!(item is PartitionTarget partitionTarget))
                    continue;

                if (partitionTarget.DiskId != diskId)
                    continue;

                if (partitionTarget.RegionId == regionId)
                    return item;

                if (partitionTarget.RegionId == -1)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Wird aufgerufen beim Freespace und Cluster Tips, Status, Fortschritt etc.
        /// </summary>        
        private static bool FreeSpaceWipingCallback(FreeSpaceWipingCallbackData args)
        {
            // Callbacks can arrive on threads that were never given the application culture, and
            // the localized strings below depend on it.
            if (!Equals(Thread.CurrentThread.CurrentUICulture, CurrentCulture))
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;

            // start/resume wiping even the user wants to stop                
            if (MessageChannel.StopProcessingRequested)
            {
                // skip the current disk
                if (!MessageChannel.ImmediateStopRequested
                    && _stopProcessingSentToDisk?.Contains(args.DiskId) != true)
                {
                    // A normal stop is answered with false only once per disk. For disk 1, the
                    // first call returns false and records the disk; later calls for disk 1 fall
                    // through and keep reporting progress. An immediate stop returns false on
                    // every call. If the list is still null, Contains yields null, so false is
                    // returned on every call.
                    _stopProcessingSentToDisk?.Add(args.DiskId);
                    return false;
                }

                // abort the current disk
                if (MessageChannel.ImmediateStopRequested)
                    return false;
            }

            // if we just want to check for cancel => stop now
            // otherwise the actual status message gets replaced
            if (args.CheckForCancelOnly)
                return true;

            // May be null, for example when no matching partition exists. Every use below
            // therefore goes through ?. and the names become empty.
            var currentXmlFileSystemObject = GetXmlFileSystemObjectByDiskIdAndRegionId(args.DiskId, args.RegionId);

            // TimeRemaining is treated as seconds. For example, 125 becomes a TimeSpan of 2
            // minutes 5 seconds before formatting. Status is the text GetStatus picks for the
            // first matching step flag.
            var executionEventInfo = new ExecutionEventArgs(FreeSpaceWipingTask.Instance)
            {
                Result = !args.IsErrorOccurred,
                RemainingTime = Utilities.Helper.GetFormatedTimeString(new TimeSpan(0, 0, 0, args.TimeRemaining)),
                ProgressInPercent = args.Progress,
                Status = GetStatus(args),
                TotalBytesToDo = args.TotalBytesAnalyze,
                DiskId = args.DiskId
            };

            // Both values being 0 means the engine reports no passes, so the pass column is left
            // empty. Otherwise it shows the NOfM format, for example 1 and 3.
            if (args.PassCurrent == 0 && args.PassTotal == 0)
                executionEventInfo.Pass = string.Empty;
            else executionEventInfo.Pass = string.Format
                    (Strings.NOfM, args.PassCurrent, args.PassTotal);


            // An error ends handling of this callback here. The Win32 message is added to the log
            // row and a report row, the entry is marked finished, one state event is raised and
            // true is returned so the engine continues with the next item. None of the step blocks
            // below run for an error.
            if (args.IsErrorOccurred)
            {
                executionEventInfo.ErrMsg = ManagedMethods.GetWin32ErrMsg(args.Win32Error);
                executionEventInfo.DatagridViewLogRowMessage = !string.IsNullOrEmpty(args.ClusterTipFileName)
                    ? $"{executionEventInfo.Status}: {args.ClusterTipFileName} {executionEventInfo.ErrMsg}"
                    : executionEventInfo.Status + ": " + executionEventInfo.ErrMsg;

                // The report row names the cluster-tip file when there is one, and otherwise the
                // current status text.
                var objectNameForReport = string.IsNullOrEmpty(args.ClusterTipFileName)
                    ? executionEventInfo.Status
                    : args.ClusterTipFileName;

                var finalErrorStatusArgs = new InsertItemsIntoReportEventArgs(
                    objectNameForReport,
                    0,
                    executionEventInfo.ErrMsg,
                    args.DiskId
                );
                InsertItemsIntoReport?.Invoke(null, finalErrorStatusArgs);

                executionEventInfo.ExecutionFinished = true;

                FreeSpaceWipingChangedState?.Invoke(null, executionEventInfo);

                return true; // continue with next
            }

            // The step blocks are independent ifs, unlike the else-if chain in GetStatus. A
            // ProcessStep value with several flags runs every matching block in this order, and
            // later blocks overwrite the log message, ObjectName and Itemcount set by earlier
            // ones.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipEnum))
            {
                executionEventInfo.DatagridViewLogRowMessage = executionEventInfo.Status + " " + currentXmlFileSystemObject?.DisplayName;

                executionEventInfo.DatagridViewLogRowMessage = currentXmlFileSystemObject?.DisplayName + ": " + executionEventInfo.Status;
            }

            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipStartErase))
            {
                executionEventInfo.NameOfFileSystemObject = Strings.Clusters;
                executionEventInfo.DatagridViewLogRowMessage = executionEventInfo.Status + " " + currentXmlFileSystemObject?.DisplayName;
            }

            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipErase))
            { 
                // Each named cluster-tip file gets its own report row. SecurelyDeleted is used as
                // its message when ErrMsg holds nothing.
                if (!string.IsNullOrEmpty(args.ClusterTipFileName))
                {
                    if (executionEventInfo.ErrMsg == null)
                        executionEventInfo.ErrMsg = Strings.SecurelyDeleted;

                    var insertItemsIntoReportEventArgs = new InsertItemsIntoReportEventArgs(args.ClusterTipFileName, 0, executionEventInfo.ErrMsg, args.DiskId);
                    InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);

                    executionEventInfo.ObjectName = args.ClusterTipFileName;
                }
                // When no file name was given, ObjectName keeps whatever value the args already
                // had.
                executionEventInfo.DatagridViewLogRowMessage = executionEventInfo.Status + " " + executionEventInfo.ObjectName;
                // "#,##0" groups digits using the thread's culture. For example, 12345 of 200000
                // becomes "12,345" of "200,000" in an English culture.
                executionEventInfo.Itemcount = string.Format(Strings.NOfM,
                    args.ClusterTipFileCurrent.ToString("#,##0"),
                    args.ClusterTipFileTotal.ToString("#,##0"));
            }

            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATStartErase))
            {
                executionEventInfo.DatagridViewLogRowMessage = executionEventInfo.Status + " " + currentXmlFileSystemObject?.DisplayName;
                executionEventInfo.NameOfFileSystemObject = Strings.FileSystemRecords;
            }

            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATErase))
            {
                executionEventInfo.DatagridViewLogRowMessage = executionEventInfo.Status + " " + currentXmlFileSystemObject?.DisplayName;
                // Counts are only shown once the engine reports a positive total, which avoids "0
                // of 0".
                if (args.FreeFSRecordTotal > 0)
                {
                    executionEventInfo.Itemcount = string.Format(Strings.NOfM,
                        args.FreeFSRecordCurrent.ToString("#,##0"),
                        args.FreeFSRecordTotal.ToString("#,##0"));
                }
            }

            // One report row per FAT pass completion, carrying the bytes erased in the file-system
            // records.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATCompleteErase))
            {
                executionEventInfo.ObjectName = currentXmlFileSystemObject?.DisplayName ?? string.Empty;
                executionEventInfo.DatagridViewLogRowMessage = executionEventInfo.Status + " " + executionEventInfo.ObjectName;
                var insertItemsIntoReportEventArgs = new InsertItemsIntoReportEventArgs(Strings.DeletedFatRecords, args.FreeFSTotalBytesErase, Strings.SecurelyDeleted, args.DiskId);
                InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);
            }

            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTStartErase))
            {
                executionEventInfo.DatagridViewLogRowMessage = executionEventInfo.Status + " " + currentXmlFileSystemObject?.DisplayName;
                executionEventInfo.NameOfFileSystemObject = Strings.FileSystemRecords;
            }

            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTErase))
            {
                executionEventInfo.DatagridViewLogRowMessage = executionEventInfo.Status + " " + currentXmlFileSystemObject?.DisplayName;
                executionEventInfo.ObjectName = currentXmlFileSystemObject?.DisplayName;
                if (args.FreeFSRecordTotal > 0)
                {
                    executionEventInfo.Itemcount = string.Format(Strings.NOfM,
                        args.FreeFSRecordCurrent.ToString("#,##0"),
                        args.FreeFSRecordTotal.ToString("#,##0"));
                }
            }

            // The MFT equivalent of the FAT completion row, with its own label and byte count.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTCompleteErase))
            {
                executionEventInfo.DatagridViewLogRowMessage = executionEventInfo.Status + " " + currentXmlFileSystemObject?.DisplayName;
                executionEventInfo.ObjectName = currentXmlFileSystemObject?.DisplayName;
                var insertItemsIntoReportEventArgs = new InsertItemsIntoReportEventArgs(Strings.DeletedMFTRecords, args.FreeFSTotalBytesErase, Strings.SecurelyDeleted, args.DiskId);
                InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);
            }

            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceStartErase))
            {
                executionEventInfo.DatagridViewLogRowMessage = executionEventInfo.Status + " " + currentXmlFileSystemObject?.DisplayName;
                executionEventInfo.NameOfFileSystemObject = Strings.Clusters;
            }

            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceErase))
            {
                executionEventInfo.DatagridViewLogRowMessage = executionEventInfo.Status + " " + currentXmlFileSystemObject?.DisplayName;
                executionEventInfo.ObjectName = currentXmlFileSystemObject?.DisplayName;
                if (args.FreeClusterTotal > 0)
                {
                    executionEventInfo.Itemcount = string.Format(Strings.NOfM,
                        args.FreeClusterCurrent.ToString("#,##0"),
                        args.FreeClusterTotal.ToString("#,##0"));
                }
            }

            // Builds the summary name with the free-cluster byte count. The item count shown here
            // comes from the file-system record counters, not the cluster counters.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceCompleteErase))
            {
                executionEventInfo.ObjectName = GetFreeSpaceSummaryObjectName(currentXmlFileSystemObject, args.FreeClusterTotalBytesErase);
                executionEventInfo.DatagridViewLogRowMessage = executionEventInfo.Status + " " + executionEventInfo.ObjectName;
                if (args.FreeFSRecordTotal > 0)
                {
                    executionEventInfo.Itemcount = string.Format(Strings.NOfM,
                        args.FreeFSRecordCurrent.ToString("#,##0"),
                        args.FreeFSRecordTotal.ToString("#,##0"));
                }

                InsertFreeSpaceSummaryIntoReport(args, currentXmlFileSystemObject, executionEventInfo.ObjectName);
            }

            // Forces the entry to 100 %, finished and with no remaining time. It also tries to
            // insert the summary, but the disk:region key lets only the first of this call and an
            // earlier FreeSpaceCompleteErase produce a row.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.RunComplete))
            {
                executionEventInfo.ObjectName = GetFreeSpaceSummaryObjectName(currentXmlFileSystemObject, args.FreeClusterTotalBytesErase);
                executionEventInfo.DatagridViewLogRowMessage = executionEventInfo.Status + " " + executionEventInfo.ObjectName;
                executionEventInfo.ProgressInPercent = 100;
                executionEventInfo.ExecutionFinished = true;
                executionEventInfo.RemainingTime = string.Empty;

                InsertFreeSpaceSummaryIntoReport(args, currentXmlFileSystemObject, executionEventInfo.ObjectName);
            }

            // Raised for every callback that was not an error, a stop or a cancel-only poll.
            FreeSpaceWipingChangedState?.Invoke(null, executionEventInfo);

            return true;
        }

        /// <summary>
        /// Inserts at most one free-space summary row per disk:region key per run. If the name
        /// comes out empty, the method returns before the key is recorded, so a later call with a
        /// usable name can still report.
        /// </summary>
        private static void InsertFreeSpaceSummaryIntoReport(FreeSpaceWipingCallbackData args, EraseTarget currentXmlFileSystemObject, string objectName)
        {
            objectName ??= GetFreeSpaceSummaryObjectName(currentXmlFileSystemObject, args.FreeClusterTotalBytesErase);

            if (string.IsNullOrWhiteSpace(objectName))
                return;

            var reportKey = $"{args.DiskId}:{args.RegionId}";
            lock (ReportSummaryLock)
            {
                // Covers a callback that arrives before StartProcessing has created the set.
                _reportedFreeSpaceSummaryKeys ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // HashSet.Add returns false for a key already present. The report event is raised
                // only after the lock is released.
                if (!_reportedFreeSpaceSummaryKeys.Add(reportKey))
                    return;
            }

            var insertItemsIntoReportEventArgs = new InsertItemsIntoReportEventArgs(objectName, args.FreeClusterTotalBytesErase, Strings.FreeSpaceErased, args.DiskId);
            InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);
        }

        /// <summary>
        /// Builds a summary label from the target name and erased bytes. For example, DisplayName
        /// "Data" with no volume letter, Path "P1", FileSystem "NTFS" and 1048576 bytes gives "Data
        /// (P1) (NTFS) - 1,048,576", followed by the bytes abbreviation and the readable size, in
        /// an English culture.
        /// </summary>
        private static string GetFreeSpaceSummaryObjectName(EraseTarget currentXmlFileSystemObject, long bytesErased)
        {
            var baseName = currentXmlFileSystemObject?.DisplayName ?? string.Empty;
            if (currentXmlFileSystemObject is PartitionTarget partitionTarget)
            {
                // The path is only added for partitions without a volume letter, and only when it
                // is not already the display name (compared case-insensitively). With an empty
                // name, the path alone is used.
                if (string.IsNullOrWhiteSpace(partitionTarget.VolumeLetter)
                    && !string.IsNullOrWhiteSpace(partitionTarget.Path)
                    && !string.Equals(baseName, partitionTarget.Path, StringComparison.OrdinalIgnoreCase))
                {
                    baseName = string.IsNullOrWhiteSpace(baseName)
                        ? partitionTarget.Path
                        : $"{baseName} ({partitionTarget.Path})";
                }

                // This is applied even to an empty name, so a nameless target with a file system
                // still yields a label such as " (NTFS)".
                if (!string.IsNullOrWhiteSpace(partitionTarget.FileSystem))
                    baseName = baseName + " (" + partitionTarget.FileSystem + ")";
            }

            // A target with no name, path or file system gets an empty label, which makes
            // InsertFreeSpaceSummaryIntoReport skip it.
            if (string.IsNullOrWhiteSpace(baseName))
                return string.Empty;

            var bytesText = bytesErased.ToString("N0", CurrentCulture);
            var readable = Helper.GetReadableFileSize(bytesErased);
            return $"{baseName} - {bytesText} {Strings.BytesAbbreviation} ({readable})";
        }

        /// <summary>
        /// Answers engine prompts. Only the forced-dismount reason is handled; every other reason
        /// gets sepaUnknown. With no question listeners the answer is Ignore. Otherwise the
        /// CbLockVolume setting decides: "AlwaysAsk" shows a dialog, "AlwaysUnlock" continues,
        /// "AlwaysIgnore" ignores, and any other value retries.
        /// </summary>
        private static NativeMethods.ESafeErasePromptAnswer PromptCallback(NativeMethods.PROMPT_CALLBACK args)
        {
            // Cleared before the dialog, so only a SetCbLockVolume call made after this point
            // marks the answer to be remembered.
            rememberDecision = false;
            if (args.iPromptReason == NativeMethods.ESafeErasePrompt.sepForceDismount)
            {
                if (MessageChannel.QuestionEventListenersExist)
                {
                    var currentXmlFileSystemObject = GetXmlFileSystemObjectByDiskIdAndRegionId(args.iDiskId, args.iRegionId);
                    var message = string.Format(Strings.DismountVolumeText, currentXmlFileSystemObject?.DisplayName ?? string.Empty);
                    // The three button shortcut characters are taken as the first character of
                    // their resource strings, so those strings must not be empty. The dialog
                    // offers a remember checkbox.
                    var eventArgs = new MessageChannel.QuestionEventArgs
                    {

                        QuestionParameters =
                        {
                            Caption = Strings.UnlockDrive,
                            MessageText = message,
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

                    // An exact, case-sensitive string comparison. A setting stored in any other
                    // spelling falls through to the retry branch.
                    if (SharedConfig.UserSettings.CbLockVolume == "AlwaysAsk")
                    {
                        MessageChannel.SendQuestionEvent(eventArgs, true);

                        // A remembered Unlock or Ignore is written to the settings, so later
                        // prompts skip the dialog. A remembered Retry keeps "AlwaysAsk". Any other
                        // button result ends as Ignore.
                        if (rememberDecision)
                        {
                            if (MessageChannel.PressedButtonResult == Strings.Yes)
                            {
                                SharedConfig.UserSettings.CbLockVolume = "AlwaysUnlock";
                                return NativeMethods.ESafeErasePromptAnswer.sepaContinue;
                            }

                            if (MessageChannel.PressedButtonResult == Strings.Ignore)
                            {
                                SharedConfig.UserSettings.CbLockVolume = "AlwaysIgnore";
                                return NativeMethods.ESafeErasePromptAnswer.sepaIgnore;
                            }
                            if (MessageChannel.PressedButtonResult == Strings.Retry)
                            {
                                SharedConfig.UserSettings.CbLockVolume = "AlwaysAsk";
                                return NativeMethods.ESafeErasePromptAnswer.sepaRetry;
                            }
                            return NativeMethods.ESafeErasePromptAnswer.sepaIgnore;
                        }
                        else
                        {
                            // Maps the same buttons to the same answers without changing the
                            // settings.
                            if (MessageChannel.PressedButtonResult == Strings.Yes)
                                return NativeMethods.ESafeErasePromptAnswer.sepaContinue;
                            if (MessageChannel.PressedButtonResult == Strings.Ignore)
                                return NativeMethods.ESafeErasePromptAnswer.sepaIgnore;
                            if (MessageChannel.PressedButtonResult == Strings.Retry)
                                return NativeMethods.ESafeErasePromptAnswer.sepaRetry;
                            return NativeMethods.ESafeErasePromptAnswer.sepaIgnore; // default to ignore
                        }

                    }
                    else if (SharedConfig.UserSettings.CbLockVolume == "AlwaysUnlock")
                    {
                        return NativeMethods.ESafeErasePromptAnswer.sepaContinue;
                    }
                    else if (SharedConfig.UserSettings.CbLockVolume == "AlwaysIgnore")
                    {
                        return NativeMethods.ESafeErasePromptAnswer.sepaIgnore;
                    }
                    else
                    {
                        return NativeMethods.ESafeErasePromptAnswer.sepaRetry; // default to retry
                    }
                }
                return NativeMethods.ESafeErasePromptAnswer.sepaIgnore;
            }
            return NativeMethods.ESafeErasePromptAnswer.sepaUnknown;
        }

        /// <summary>
        /// Sets the flag PromptCallback reads once its dialog returns. It is static, so it applies
        /// to whichever prompt is open.
        /// </summary>
        public static void SetCbLockVolume(bool remember) => rememberDecision = remember;


        /// <summary>
        /// Picks one text by checking flags in a fixed order and returning on the first match.
        /// RunComplete is checked first, so any value containing it reads FreeSpaceErased. A value
        /// with no known flag gives an empty string.
        /// </summary>
        private static string GetStatus(FreeSpaceWipingCallbackData args)
        {
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.RunComplete))
                return Strings.FreeSpaceErased;
            else if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipEnum))
                return Strings.EnumeratingClusterTips;
            else if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipStartErase))
                return Strings.ClusterTipsEraseStart;
            else if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipErase))
                return Strings.ErasingClusterTips;
            else if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipCompleteErase))
                return Strings.FinishedDeletedClusterTips;
            else if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATEnum))
                return Strings.EnumeratingFATRecords;
            else if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATStartErase))
                return Strings.FATStart;
            else if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATErase))
                return Strings.ErasingFATRecords;
            else if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATCompleteErase))
                return Strings.FATEraseComplete;
            else if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTEnum))
                return Strings.EnumeratingMFTRecords;
            else if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTStartErase))
                return Strings.MFTStart;
            else if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTErase))
                return Strings.ErasingMFTRecords;
            else if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTCompleteErase))
                return Strings.MFTEraseComplete;
            else if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceEnum))
                return Strings.EnumeratingFreeSpace;
            else if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceStartErase))
                return Strings.FreeSpaceEraseStarted;
            else if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceErase))
                return Strings.ErasingFreeSpace;
            else if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceCompleteErase))
                return Strings.FreeSpaceErased;
            else
                return string.Empty;
        }
    }
}
