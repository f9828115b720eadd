/*
 * Runs the free space part of an erase task: wiping free clusters, cluster tips and unused file
 * system records on each selected volume, and turning the helper's progress callbacks into status
 * events and report rows. StartProcessing resets the shared static state, decides once per volume
 * whether shadow copies may be deleted, then starts one worker per disk; each worker walks its
 * partitions and calls ServiceInterface.EraseFreespace. While that call runs,
 * FreeSpaceWipingCallback and PromptCallback are invoked with disk and region ids, which are
 * mapped back to the run's targets. All report bookkeeping is keyed by "disk:region" strings and
 * shared across workers under ReportSummaryLock, so each summary, error marker and overflow count
 * exists once per volume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Orchestration.Threading;
using System.Globalization;
using MelsaRa.SafeErase.Function.Platform;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using static MelsaRa.SafeErase.Function.Platform.NativeMethods;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Orchestration.Commands
{
    /// <summary>
    /// One instance is the work item for the partitions of a single disk; everything else is static
    /// and shared by all instances of the current run.
    /// </summary>
    public class FreeSpaceWiping : IWorkerItem
    {
        private static readonly CultureInfo
            CurrentCulture = SharedConfig
                .CurrentCulture; // Performance: store thread static value global so it is not retrieved for every iteration

        /// <summary>
        /// All erase targets of the current run, kept so callbacks that only carry disk and region
        /// ids can find the matching partition.
        /// </summary>
        private static IEnumerable<EraseTarget> _objectDictionary;
        /// <summary>
        /// Disk ids that have already been answered with a stop, so a pending stop is sent only
        /// once per disk.
        /// </summary>
        private static List<int> _stopProcessingSentToDisk;

        // Report-summary state shared by the parallel per-disk workers, protected by ReportSummaryLock.
        private static readonly object ReportSummaryLock = new object();
        /// <summary>
        /// "disk:region" keys whose free space summary row has already been inserted; the
        /// completed-erase step and the run-complete step both try to insert it.
        /// </summary>
        private static HashSet<string> _reportedFreeSpaceSummaryKeys;
        /// <summary>
        /// "disk:region" keys for which the callback already reported a failing row, so
        /// ReportRegionFailure does not add a second one.
        /// </summary>
        private static HashSet<string> _regionsWithReportedError;
        /// <summary>
        /// Number of failing cluster tip files per volume that get their own report row; any
        /// further ones are summed up by ReportUnlistedClusterTipErrors.
        /// </summary>
        internal const int MaxClusterTipErrorRowsPerVolume = 50;
        /// <summary>
        /// Per "disk:region" count of failed cluster tip files, removed again once the volume's
        /// summary has been reported.
        /// </summary>
        private static Dictionary<string, int> _clusterTipFileErrors;

        // silent mode answer of the shadow copy prompt, per selected volume and decided once before the erasure threads start
        private static Dictionary<string, bool> _deleteShadowCopies;

        /// <summary>
        /// When true, the helper is asked to analyse only, which also rules out deleting shadow
        /// copies.
        /// </summary>
        private readonly bool _analyseOnly;

        // engine method is passed to every worker
        private readonly EraseMethod _eraseMethod;
        /// <summary>
        /// The targets of one disk group, as handed out by StartProcessing.
        /// </summary>
        private readonly IEnumerable<EraseTarget> _objectToDelete;

        /// <summary>
        /// Every constructor binds the same static methods as the helper's callbacks, so the order
        /// in which the workers are built does not matter.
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
        /// Called by the worker manager on a worker thread; processes this disk's targets one after
        /// another.
        /// </summary>
        public void Start()
        {
            FreeSpaceEraseOnObjects(_objectToDelete, _eraseMethod, _analyseOnly);
        }

        /// <summary>
        /// Raised for progress, warnings and errors; each ExecutionEventArgs carries the disk id so
        /// the failing disk or volume can be marked.
        /// </summary>
        internal static event EventHandler<ExecutionEventArgs> FreeSpaceWipingChangedState;
        /// <summary>
        /// Raised for every row that goes into the erasure report.
        /// </summary>
        internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

        /// <summary>
        /// Entry point of the run: must be called before any worker starts, because it resets the
        /// shared state that the callbacks read.
        /// </summary>
        public static void StartProcessing(BaseTask task, EraseMethod engineMethod, bool analyzeOnly)
        {
            // Stored statically, so each callback of any worker resolves ids against the same
            // list.
            _objectDictionary = task.PredefinedAndUserEraseTargets;
            // Remembered so the solid erase annotation can compare it with the method actually
            // used per partition.
            _selectedMethod = engineMethod;

            // A fresh list per run, otherwise disks stopped in an earlier run would never receive
            // a stop again.
            _stopProcessingSentToDisk = new List<int>();

            // Replaced under the lock because workers of a previous run could still touch these
            // collections.
            lock (ReportSummaryLock)
            {
                _reportedFreeSpaceSummaryKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _regionsWithReportedError = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _clusterTipFileErrors = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            }

            // The starting thread takes the configured UI culture so resource strings are loaded
            // in that language.
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;

            // With no targets the shadow copy decisions are cleared and no worker is started.
            if (!_objectDictionary.Any())
            {
                _deleteShadowCopies = null;
                return;
            }

            // Shadow copies block parts of the free space, so like the file wiping settings they are asked about before the erasure threads start.
            _deleteShadowCopies = !analyzeOnly &&
                                  (FreeSpaceWipingTask.Parameter.EraseFreeSpace ||
                                   FreeSpaceWipingTask.Parameter.EraseClusterTips ||
                                   FreeSpaceWipingTask.Parameter.EraseMFTRecords)
                ? DecideShadowCopies(task.PredefinedAndUserEraseTargets,
                    target => ServiceInterface.GetShadowCopies(target.DiskId, target.RegionId,
                        EraseTargetIdentity.From(target)))
                : null;

            // GroupEraseTargetsByDisk yields one group per disk; each becomes a separate worker,
            // so partitions of one disk run serially and different disks may run in parallel.
            var workerItems = new List<IWorkerItem>();
            foreach (var objectGroup in Controller.GroupEraseTargetsByDisk(task.PredefinedAndUserEraseTargets))
                workerItems.Add(new FreeSpaceWiping(objectGroup.Value, engineMethod, analyzeOnly));

            // The concurrency limit comes from Constants.GetMaxActionPossibleOneTime, so at most
            // that many disks are wiped at the same time.
            WorkerManager.StartExecution(Constants.GetMaxActionPossibleOneTime(), workerItems);
        }

        /// <summary>
        /// Processes the partitions of one disk in order; each enabled wipe option is executed by
        /// the helper in a single EraseFreespace call per partition.
        /// </summary>
        private static void FreeSpaceEraseOnObjects(IEnumerable<EraseTarget> objectsToProcess,
            EraseMethod method, bool analyzeOnly)
        {
            // The loop is not left on a stop; the remaining targets are only skipped, so the
            // method always returns after walking the whole group.
            foreach (var target in objectsToProcess)
            {
                // A stop requested while an earlier partition was running skips every later one of
                // this group.
                if (MessageChannel.StopProcessingRequested)
                    continue;

                // Any target that is not a PartitionTarget is logged and skipped; no report row is
                // written for it.
                if (!(target is PartitionTarget partitionTarget))
                {
                    // Free space wiping only applies to volumes that host a file system; skip the pseudo target of a link (only the file wiping double pass overwrites the link itself)
                    ServiceInterface.WriteToLog("Skipping non-partition target: " + target.DisplayName);
                    // Continues with the next target of the same disk.
                    continue;
                }

                // The user's solid erase setting may replace the requested method for this
                // partition; AnnotateSolidEraseOverride later marks such rows in the report.
                var effectiveMethod = SolidEraseOverride.GetEffectiveMethod(partitionTarget, method,
                    SharedConfig.UserSettings.SolidErase);

                // Logs the display name together with drive and region numbers for the log file
                // only.
                ServiceInterface.WriteToLog(
                    $"processing object {partitionTarget.DisplayName} DnR:{partitionTarget.DriveNumber} PNR:{partitionTarget.RegionNumber}");

                // The helper is only started when at least one of cluster tips, MFT records or
                // free space is selected; otherwise the else branch reports the volume as ignored.
                if (FreeSpaceWipingTask.Parameter.EraseClusterTips || FreeSpaceWipingTask.Parameter.EraseFreeSpace ||
                    FreeSpaceWipingTask.Parameter.EraseMFTRecords)
                {
                    // Disk and region ids are passed to the helper and come back in every
                    // callback, where they are used to find this partition again.
                    var diskId = (uint)partitionTarget.DiskId;
                    var regionId = (uint)partitionTarget.RegionId;
                    // The three options are read from the shared task parameters, so every
                    // partition of the run uses the same selection.
                    var clusterTips = FreeSpaceWipingTask.Parameter.EraseClusterTips;
                    var mftRecords = FreeSpaceWipingTask.Parameter.EraseMFTRecords;
                    var freeSpace = FreeSpaceWipingTask.Parameter.EraseFreeSpace;
                    // False from the helper, or any exception, is treated as a failed region
                    // below.
                    bool sectorErase;

                    // same identity check as for the file erasure, the free space wiping runs in an extra process
                    Exception regionFailure = null;
                    // The helper call blocks this worker until the volume is done; during that
                    // time progress arrives through FreeSpaceWipingCallback.
                    try
                    {
                        // Shadow copies are only deleted when not analysing and when the decision
                        // made before the threads started says so for this disk and region.
                        sectorErase = ServiceInterface.EraseFreespace((int)diskId, (int)regionId, (int)effectiveMethod,
                            analyzeOnly, clusterTips, mftRecords, freeSpace,
                            EraseTargetIdentity.From(partitionTarget),
                            FreeSpaceWipingTask.Parameter.AdvancedWiping,
                            !analyzeOnly && ShadowCopiesToDelete(partitionTarget.DiskId, partitionTarget.RegionId));
                    }
                    catch (Exception ex)
                    {
                        // the helper could not even be started, so no callback row exists — this one must be reported
                        sectorErase = false;
                        // Keeping the exception lets ReportRegionFailure append its message to the
                        // failure row.
                        regionFailure = ex;
                    }

                    // Runs after the helper returns, whether it succeeded or not, so cluster tip
                    // errors beyond the row limit are always summed up once per volume.
                    ReportUnlistedClusterTipErrors(partitionTarget);

                    // A false result while a stop is requested is expected and is not reported;
                    // otherwise the region gets a failure row unless the callback already wrote
                    // one.
                    if (!sectorErase && !MessageChannel.StopProcessingRequested)
                        ReportRegionFailure(partitionTarget, regionFailure);
                }
                else
                {
                    // The volume is reported with zero bytes and the "ignored" text because no
                    // free space option was selected.
                    var e = new InsertItemsIntoReportEventArgs(partitionTarget.DisplayName, 0,
                        Strings.WillBeIgnoredOnClean, partitionTarget.DiskId);
                    // Sender is null because all events of this class are static.
                    InsertItemsIntoReport?.Invoke(null, e);

                    // Without any question listener, as in silent mode, the hint is not shown and
                    // only the report row remains.
                    if (MessageChannel.QuestionEventListenersExist)
                    {
                        // An information dialog with a single OK button; it is sent for each
                        // partition that reaches this branch.
                        var q = new MessageChannel.QuestionEventArgs();
                        q.QuestionParameters.Caption = Strings.Hint;
                        q.QuestionParameters.MessageText = Strings.SkipFreeSpaceWiping;
                        q.QuestionParameters.ButtonRightText = Strings.OK;
                        q.QuestionParameters.ButtonRightResult = Strings.OK;
                        q.QuestionParameters.MessageIcon = MessageChannel.EIcon.Info;
                        q.QuestionParameters.DefaultDialogResult = Strings.OK;
                        // Sent with the same second argument as the other questions in this class,
                        // whose answers are read right after the call.
                        MessageChannel.SendQuestionEvent(q, true);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the ids from a helper callback to a partition of the current run; returns null if
        /// the run's list is not set or no partition matches.
        /// </summary>
        private static PartitionTarget GetXmlFileSystemObjectByDiskIdAndRegionId(int diskId, int regionId)
        {
            if (_objectDictionary == null)
                return null;

            // Returns the first partition on the disk whose region id either matches or is -1,
            // whichever appears first in the list; for example, if a region -1 entry comes before
            // region 2, a lookup for region 2 returns the region -1 entry.
            foreach (var item in _objectDictionary)
                // Only partition targets carry disk/region numbers and a processor, another target type is ignored.
                if (item is PartitionTarget partition && partition.DiskId == diskId)
                {
                    if (partition.RegionId == regionId)
                        return partition;
                    // A region id of -1 matches any region on that disk.
                    if (partition.RegionId == -1) return partition;
                }

            // Callers handle null by using empty names in their rows.
            return null;
        }

        /// <summary>
        /// Called by the helper during EraseFreespace; true lets it continue and false tells it to
        /// stop, and each call is translated into at most one state event plus any report rows for
        /// completed steps.
        /// </summary>
        private static bool FreeSpaceWipingCallback(FreeSpaceWipingCallbackData args)
        {
            // The callback can arrive on a thread that has not taken the configured culture, so it
            // is set before any resource string is read; the reference comparison skips the
            // assignment when nothing changed.
            if (!ReferenceEquals(Thread.CurrentThread.CurrentUICulture, CurrentCulture))
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;

            // On a normal stop, the first callback for each disk answers false; later callbacks
            // for the same disk pass through and are handled as usual.
            if (MessageChannel.StopProcessingRequested)
            {
                if (MessageChannel.ImmediateStopRequested)
                    return false; // Immediately stop free space wiping and return control to calling thread.

                // send once a stop command per disk
                if (_stopProcessingSentToDisk?.Contains(args.DiskId) != true)
                {
                    _stopProcessingSentToDisk?.Add(args.DiskId);
                    return false; // Stop free space wiping on the current process and return control to calling thread.
                }
            }

            // Some callbacks only poll for a stop and carry no progress to report.
            if (args.CheckForCancelOnly)
                return true;

            // May be null when the ids do not match a target of the run; every use below tolerates
            // that.
            var currentXmlFileSystemObject =
                GetXmlFileSystemObjectByDiskIdAndRegionId(args.DiskId, args.RegionId);

            // A found count of zero or null adds no shadow copy rows.
            if (args.ShadowCopiesFound > 0)
                ReportShadowCopies(args, currentXmlFileSystemObject);

            // Result starts as the inverse of the helper's error flag; the special error case
            // below turns it back to true. TimeRemaining is in seconds, so 3725 becomes a TimeSpan
            // of 1 hour, 2 minutes and 5 seconds before formatting.
            var e = new ExecutionEventArgs(FreeSpaceWipingTask.Instance)
            {
                Result = !args.IsErrorOccurred,
                RemainingTime = Helper.GetFormatedTimeString(new TimeSpan(0, 0, 0, args.TimeRemaining)),
                ProgressInPercent = args.Progress,
                Status = GetStatus(args),
                TotalBytesToDo = args.TotalBytesAnalyze,
                DiskId = args.DiskId // needed to highlight failed disk/volume path elements
            };

            // With both counters at zero no pass text is shown; otherwise NOfM formats it, for
            // example pass 2 and total 3 as "2 of 3" in English.
            if (args.PassCurrent == 0 && args.PassTotal == 0)
                e.Pass = string.Empty;
            else
                e.Pass = string.Format(Strings.NOfM, args.PassCurrent, args.PassTotal);

            // This one Win32 error code is reported as a warning that does not end processing, as
            // the line below notes; the row and event are raised and the helper continues.
            if (args.IsErrorOccurred && args.Win32Error == 536873348u)
            {
                e.Result = true; //a read only file should not interrupt process
                e.IsWarning = true;
                e.ErrMsg = ManagedMethods.GetWin32ErrMsg(args.Win32Error);
                // The warning row names the volume, not the file, so all such warnings of a volume
                // share one name.
                var displayNameRow = GetVolumeDisplayName(currentXmlFileSystemObject);
                e.DatagridViewLogRowMessage = displayNameRow + ": " + e.ErrMsg;
                InsertItemsIntoReport?.Invoke(null,
                    new InsertItemsIntoReportEventArgs(displayNameRow, 0, e.ErrMsg, args.DiskId));
                FreeSpaceWipingChangedState?.Invoke(null, e);
                return true;
            }

            // Any other error gets a report row and a finished state event; the callback still
            // returns true, leaving it to the helper whether to continue.
            if (args.IsErrorOccurred)
            {
                // A zero Win32 error has no system message, so the generic "free space not erased"
                // text is used.
                e.ErrMsg = args.Win32Error != 0
                    ? ManagedMethods.GetWin32ErrMsg(args.Win32Error)
                    : Strings.FreeSpaceNotErased;

                var displayName = GetVolumeDisplayName(currentXmlFileSystemObject);
                string rowName;

                // a failed cluster tip does not end its region
                if (!string.IsNullOrEmpty(args.ClusterTipFileName))
                {
                    // a volume aggregated too many failing files already, maximum the remaining ones are reported in one row when the volume is done
                    if (CountClusterTipFileError(args.DiskId, args.RegionId) > MaxClusterTipErrorRowsPerVolume)
                        return true;

                    // The row is named after the failing file so each of the listed errors is
                    // distinguishable.
                    rowName = args.ClusterTipFileName;
                    e.DatagridViewLogRowMessage = $"{e.Status}: {args.ClusterTipFileName} {e.ErrMsg}";
                }
                else
                {
                    // Combines the volume name and status when both exist, for example "Data
                    // (NTFS) - Erasing free space"; if one is empty the other is used alone.
                    rowName = string.IsNullOrEmpty(e.Status)
                        ? displayName
                        : string.IsNullOrEmpty(displayName)
                            ? e.Status
                            : displayName + " - " + e.Status;
                    e.DatagridViewLogRowMessage = rowName + ": " + e.ErrMsg;
                    // Marks the region so ReportRegionFailure, called after the helper returns,
                    // does not add a second failure row.
                    MarkRegionError(args.DiskId, args.RegionId);
                }

                var ev = new InsertItemsIntoReportEventArgs(rowName, 0, e.ErrMsg, args.DiskId);

                InsertItemsIntoReport?.Invoke(null, ev);
                // Both error branches mark the state event as finished, so the view shows the row
                // as a completed failure.
                e.ExecutionFinished = true;
                FreeSpaceWipingChangedState?.Invoke(null, e);
                return true;
            }

            // The flag checks below are not exclusive: when several step flags are set, each
            // matching block runs and later blocks overwrite fields such as the log row message.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipEnum))
            {
                e.DatagridViewLogRowMessage = currentXmlFileSystemObject?.DisplayName + ": " + e.Status;
                // The running count of enumerated cluster tip files, grouped with thousands
                // separators of the thread's culture.
                e.Itemcount = args.ClusterTipFileCurrent.ToString("#,##0");
                // Enumeration progress is shown but not written to the log, to avoid one log line
                // per update.
                e.SuppressFromLog = true;
            }

            // The object type shown during the cluster tip phase is "clusters".
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipStartErase))
            {
                e.NameOfFileSystemObject = Strings.Clusters;
                e.DatagridViewLogRowMessage = e.Status + " " + currentXmlFileSystemObject?.DisplayName;
            }

            // Per-file progress: the file name is shown when the helper supplies one, and the
            // count reads like "1,234 of 5,000".
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipErase))
            {
                if (!string.IsNullOrEmpty(args.ClusterTipFileName))
                    e.ObjectName = args.ClusterTipFileName;
                e.DatagridViewLogRowMessage = e.Status + " " + e.ObjectName;
                e.SuppressFromLog = true;
                e.Itemcount = string.Format(Strings.NOfM,
                    args.ClusterTipFileCurrent.ToString("#,##0"),
                    args.ClusterTipFileTotal.ToString("#,##0")); // for this line only
            }

            // End of the cluster tip phase: the volume row shows how many files had their tips
            // erased and a report row is inserted.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipCompleteErase))
            {
                // The count is formatted with CurrentCulture here, while the NOfM counts below use
                // the thread's culture.
                var volumeItem = GetVolumeItemName(currentXmlFileSystemObject,
                    string.Format(Strings.ClusterTipsOfFiles,
                        args.ClusterTipFileCurrent.ToString("#,##0", CurrentCulture)));

                e.ObjectName = volumeItem;
                e.DatagridViewLogRowMessage = e.Status + ": " + volumeItem;
                e.Itemcount = string.Format(Strings.NOfM,
                    args.ClusterTipFileCurrent.ToString("#,##0"),
                    args.ClusterTipFileTotal.ToString("#,##0"));

                // Zero erased files gets its own text instead of "securely deleted", so an empty
                // run is not reported as a deletion.
                var clusterTipsResult = args.ClusterTipFileCurrent > 0
                    ? Strings.SecurelyDeleted
                    : Strings.ClusterTipsNoneOverwritten;
                InsertItemsIntoReportEventArgs clusterTipsEventArgs =
                    new(volumeItem, args.TotalBytesErase, clusterTipsResult, args.DiskId);

                InsertItemsIntoReport?.Invoke(null, clusterTipsEventArgs);
            }

            // FAT file systems use the same record flow as MFT below, but with their own steps and
            // texts.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATStartErase))
            {
                e.DatagridViewLogRowMessage = e.Status + " " + currentXmlFileSystemObject?.DisplayName;
                e.NameOfFileSystemObject = Strings.FileSystemRecords;
            }

            // The count is only shown when the helper reported a total, since "0 of 0" says
            // nothing.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATErase))
            {
                e.DatagridViewLogRowMessage = e.Status + " " + currentXmlFileSystemObject?.DisplayName;

                if (args.FreeFSRecordTotal > 0)
                {
                    e.Itemcount = string.Format(Strings.NOfM,
                        args.FreeFSRecordCurrent.ToString("#,##0"),
                        args.FreeFSRecordTotal.ToString("#,##0")); // for this line only
                }
            }

            // Passing false to FileSystemRecordsResult makes the result text FsRecords_NotOnFat
            // whatever the counts are; the erased bytes still go into the row.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATCompleteErase))
            {
                e.ObjectName = currentXmlFileSystemObject?.DisplayName ?? string.Empty;
                e.DatagridViewLogRowMessage = e.Status + " " + e.ObjectName;
                InsertItemsIntoReportEventArgs fatEventArgs = new(
                    GetVolumeItemName(currentXmlFileSystemObject, Strings.DeletedFatRecords),
                    args.FreeFSTotalBytesErase,
                    FileSystemRecordsResult(false, args.FreeFSRecordCurrent, args.FreeFSRecordTotal), args.DiskId);

                InsertItemsIntoReport?.Invoke(null, fatEventArgs);
            }

            // Start of the MFT record phase; the object type switches to file system records.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTStartErase))
            {
                e.DatagridViewLogRowMessage = e.Status + " " + currentXmlFileSystemObject?.DisplayName;
                e.NameOfFileSystemObject = Strings.FileSystemRecords;
            }

            // Per-update MFT progress is shown with a count but kept out of the log.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTErase))
            {
                e.DatagridViewLogRowMessage = e.Status + " " + currentXmlFileSystemObject?.DisplayName;
                e.ObjectName = currentXmlFileSystemObject?.DisplayName;
                e.SuppressFromLog = true;

                if (args.FreeFSRecordTotal > 0)
                    e.Itemcount = string.Format(Strings.NOfM,
                        args.FreeFSRecordCurrent.ToString("#,##0"),
                        args.FreeFSRecordTotal.ToString("#,##0")); // for this line only
            }

            // End of the MFT phase: FileSystemRecordsName adds the counts to the row name and
            // FileSystemRecordsResult picks the result text; for example 800 of 1,000 records
            // gives "(800 of 1,000)" and the partial text.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTCompleteErase))
            {
                e.DatagridViewLogRowMessage = e.Status + " " + currentXmlFileSystemObject?.DisplayName;
                e.ObjectName = currentXmlFileSystemObject?.DisplayName;

                InsertItemsIntoReportEventArgs mftEventArgs = new(
                    FileSystemRecordsName(GetVolumeItemName(currentXmlFileSystemObject, Strings.DeletedMFTRecords),
                        args.FreeFSRecordCurrent, args.FreeFSRecordTotal),
                    args.FreeFSTotalBytesErase,
                    FileSystemRecordsResult(true, args.FreeFSRecordCurrent, args.FreeFSRecordTotal), args.DiskId);

                InsertItemsIntoReport?.Invoke(null, mftEventArgs);
            }

            // Start of the free cluster phase.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceStartErase))
            {
                e.DatagridViewLogRowMessage = e.Status + " " + currentXmlFileSystemObject?.DisplayName;
                e.NameOfFileSystemObject = Strings.Clusters;
            }

            // Progress of free cluster wiping, with a cluster count when the helper supplied a
            // total.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceErase))
            {
                e.DatagridViewLogRowMessage = e.Status + " " + currentXmlFileSystemObject?.DisplayName;
                e.ObjectName = currentXmlFileSystemObject?.DisplayName;

                if (args.FreeClusterTotal > 0)
                    e.Itemcount = string.Format(Strings.NOfM,
                        args.FreeClusterCurrent.ToString("#,##0"),
                        args.FreeClusterTotal.ToString("#,##0")); // for this line only
            }

            // End of the free space phase: the object name includes the exact erased bytes and a
            // readable size.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceCompleteErase))
            {
                e.ObjectName = GetFreeSpaceSummaryObjectName(currentXmlFileSystemObject,
                    args.FreeClusterTotalBytesErase);
                e.DatagridViewLogRowMessage = e.Status + " " + e.ObjectName;

                // The count shown here is the file system record count, not the cluster count.
                if (args.FreeFSRecordTotal > 0)
                    e.Itemcount = string.Format(Strings.NOfM,
                        args.FreeFSRecordCurrent.ToString("#,##0"),
                        args.FreeFSRecordTotal.ToString("#,##0")); // for this line only

                // The summary row is guarded by a per-region key, so the later RunComplete step
                // cannot insert it a second time.
                InsertFreeSpaceSummaryIntoReport(args, currentXmlFileSystemObject, e.ObjectName);
            }

            // Final callback of a volume: progress is forced to 100 and the state is marked
            // finished whatever the earlier updates said.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.RunComplete))
            {
                // With zero erased bytes the row names only the volume and no summary row is
                // inserted.
                var freeSpaceWasErased = args.FreeClusterTotalBytesErase > 0;
                e.ObjectName = freeSpaceWasErased
                    ? GetFreeSpaceSummaryObjectName(currentXmlFileSystemObject, args.FreeClusterTotalBytesErase)
                    : GetVolumeDisplayName(currentXmlFileSystemObject);
                // Only this final row receives the solid erase hint, so the view shows the
                // substitution once per volume.
                e.DatagridViewLogRowMessage = AnnotateSolidEraseOverride(e.Status + " " + e.ObjectName,
                    currentXmlFileSystemObject);
                e.ProgressInPercent = 100;
                e.ExecutionFinished = true;
                e.RemainingTime = string.Empty;

                if (freeSpaceWasErased)
                    InsertFreeSpaceSummaryIntoReport(args, currentXmlFileSystemObject, e.ObjectName);
            }

            FreeSpaceWipingChangedState?.Invoke(null, e);
            return true;
        }

        /// <summary>
        /// Inserts the free space summary row of a region at most once per run; the first of
        /// FreeSpaceCompleteErase and RunComplete wins.
        /// </summary>
        private static void InsertFreeSpaceSummaryIntoReport(FreeSpaceWipingCallbackData args,
            EraseTarget currentXmlFileSystemObject, string objectName)
        {
            // A null name is built here; an empty name, which means the volume has no display
            // name, inserts nothing and leaves the key unused.
            objectName ??= GetFreeSpaceSummaryObjectName(currentXmlFileSystemObject, args.FreeClusterTotalBytesErase);
            if (string.IsNullOrWhiteSpace(objectName))
                return;

            // Mention the reserve so the difference to the free space remaining in the status bar is clear.
            if (currentXmlFileSystemObject is PartitionTarget partition &&
                partition.VolumeLetter != null &&
                FreeSpaceReserve.BytesFor(partition.VolumeLetter) > 0)
                objectName += " " + string.Format(Strings.FreeSpace_SystemReserve, 64L);

            // The key uses the callback's disk and region ids, matching the keys of the other
            // per-region collections.
            var reportKey = $"{args.DiskId}:{args.RegionId}";

            lock (ReportSummaryLock)
            {
                // Recreated if a callback arrives before StartProcessing has set up the
                // collection.
                _reportedFreeSpaceSummaryKeys ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // HashSet.Add returns false for a key already present, which means this region's
                // summary was already reported.
                if (!_reportedFreeSpaceSummaryKeys.Add(reportKey))
                    return;
            }

            // The row is raised outside the lock so event handlers never run while other workers
            // wait for it.
            InsertItemsIntoReportEventArgs ev = new(objectName,
                args.FreeClusterTotalBytesErase, AnnotateSolidEraseOverride(Strings.FreeSpaceErased, currentXmlFileSystemObject), args.DiskId);

            InsertItemsIntoReport?.Invoke(null, ev);
        }

        /// <summary>
        /// Appends the "overridden by solid erase mode" hint when a partition object was wiped with a substituted erase method (single pass or complex pass).
        /// </summary>
        private static string AnnotateSolidEraseOverride(string message, EraseTarget target)
        {
            // Only partitions can have an overridden method, so other targets keep the message
            // unchanged.
            if (target is not PartitionTarget)
                return message;

            return SolidEraseOverride.Annotate(message, target, _selectedMethod, SharedConfig.UserSettings.SolidErase);
        }

        /// <summary>
        /// Set by StartProcessing for the whole run and read by AnnotateSolidEraseOverride.
        /// </summary>
        private static EraseMethod _selectedMethod;

        /// <summary>
        /// Builds "name - exact bytes unit (readable size)", for example "Data (NTFS) - 1,048,576
        /// bytes (1 MB)" depending on culture and resources; an unnamed volume gives an empty
        /// string, which callers use to skip the summary.
        /// </summary>
        private static string GetFreeSpaceSummaryObjectName(EraseTarget currentXmlFileSystemObject,
            long bytesErased)
        {
            var displayName = GetVolumeDisplayName(currentXmlFileSystemObject);
            if (string.IsNullOrWhiteSpace(displayName))
                return string.Empty;

            var exactBytes = bytesErased.ToString("N0", CurrentCulture);
            var readableSize = Helper.GetReadableFileSize(bytesErased);

            return
                $"{displayName} - {exactBytes} {Strings.BytesAbbreviation} ({readableSize})";
        }

        /// <summary>
        /// Prefixes an item text with the volume name, for example "Data (NTFS) - Shadow copies";
        /// without a name only the item is returned.
        /// </summary>
        private static string GetVolumeItemName(EraseTarget currentXmlFileSystemObject, string item)
        {
            var displayName = GetVolumeDisplayName(currentXmlFileSystemObject);
            return string.IsNullOrWhiteSpace(displayName) ? item : displayName + " - " + item;
        }

        /// <summary>
        /// Chooses the result text of a record wipe: a non-NTFS volume always gets the FAT text;
        /// otherwise 0 records gives "none", 10 of 10 gives "all" and 7 of 10 gives "partial".
        /// </summary>
        internal static string FileSystemRecordsResult(bool ntfs, long recordsWiped, long recordsTotal)
        {
            if (!ntfs)
                return Strings.FsRecords_NotOnFat;

            if (recordsWiped <= 0)
                // no file system record being detected looks the same as nothing being wiped, spelled out it must not be mistaken for an error
                return Strings.FsRecords_None;

            // A current count equal to or above the total counts as complete.
            return recordsWiped >= recordsTotal
                ? Strings.FsRecords_All
                : Strings.FsRecords_Partial;
        }

        /// <summary>
        /// Adds the record count to a row name: 0 leaves the name unchanged, 1,234 of 1,234 gives
        /// "name (1,234)" and 7 of 10 gives "name (7 of 10)".
        /// </summary>
        internal static string FileSystemRecordsName(string name, long recordsWiped, long recordsTotal)
        {
            if (recordsWiped <= 0)
                return name;

            return recordsWiped >= recordsTotal
                ? $"{name} ({recordsWiped:#,##0})"
                : $"{name} ({string.Format(Strings.NOfM, recordsWiped.ToString("#,##0"), recordsTotal.ToString("#,##0"))})";
        }

        /// <summary>Counts a failed cluster tip of a volume and returns the new total.</summary>
        private static int CountClusterTipFileError(int diskId, int regionId)
        {
            // Counting under the shared lock keeps the per-volume total exact while several disks
            // report errors in parallel.
            lock (ReportSummaryLock)
            {
                _clusterTipFileErrors ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                var key = $"{diskId}:{regionId}";
                // TryGetValue leaves errors at 0 for a new key, so the first failure stores and
                // returns 1.
                _clusterTipFileErrors.TryGetValue(key, out var errors);
                _clusterTipFileErrors[key] = ++errors;

                return errors;
            }
        }

        /// <summary>
        /// Reports once, when a volume is done, how many more cluster tip files failed than the few that each own their report row.
        /// </summary>
        internal static void ReportUnlistedClusterTipErrors(PartitionTarget partitionTarget)
        {
            // Computed under the lock but used after it, so the report events are raised without
            // holding the lock.
            int unlisted;

            var key = $"{partitionTarget.DiskId}:{partitionTarget.RegionId}";

            lock (ReportSummaryLock)
            {
                // No entry means no cluster tip file failed on this volume, so nothing is
                // reported.
                if (_clusterTipFileErrors == null || !_clusterTipFileErrors.TryGetValue(key, out var errors))
                    return;

                // Removing the entry means a later call for the same volume reports nothing, and a
                // later run starts counting at zero.
                _clusterTipFileErrors.Remove(key);
                // For example 73 failures give 73 - 50 = 23 files without their own row; 50 or
                // fewer give nothing.
                unlisted = errors - MaxClusterTipErrorRowsPerVolume;
            }

            if (unlisted <= 0)
                return;

            var volumeName = GetVolumeItemName(partitionTarget, Strings.ErasingClusterTips);
            var message = string.Format(Strings.ClusterTipErrorsNotListed,
                unlisted.ToString("#,##0", CurrentCulture));

            // The warning goes to the shared log only if a logger is configured.
            Shared.Lib.Base.Logging.Internals.Log?.Warning(
                "Cluster tips on {0}: {1} more files failed without an own report row, see the entries above",
                volumeName, unlisted);

            InsertItemsIntoReport?.Invoke(null, new InsertItemsIntoReportEventArgs(volumeName, 0, message,
                partitionTarget.DiskId));

            // The state event is marked failed and finished so the volume row in the view shows
            // the overflow as an error.
            FreeSpaceWipingChangedState?.Invoke(null, new ExecutionEventArgs(FreeSpaceWipingTask.Instance)
            {
                Result = false,
                Status = Strings.ErasingClusterTips,
                ErrMsg = message,
                ObjectName = volumeName,
                DatagridViewLogRowMessage = volumeName + ": " + message,
                DiskId = partitionTarget.DiskId,
                ExecutionFinished = true,
                RemainingTime = string.Empty
            });
        }

        /// <summary>
        /// Records that the region already has a failure row; used by ReportRegionFailure to avoid
        /// a duplicate.
        /// </summary>
        private static void MarkRegionError(int diskId, int regionId)
        {
            lock (ReportSummaryLock)
            {
                _regionsWithReportedError ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _regionsWithReportedError.Add($"{diskId}:{regionId}");
            }
        }

        /// <summary>
        /// When the free space wiping of a region failed and the callback reported no failing row for it,
        /// this adds that row, so the error is never left unreported.
        /// </summary>
        internal static void ReportRegionFailure(PartitionTarget partitionTarget, Exception failure)
        {
            // Only the check runs under the lock; a region marked by the callback is left alone.
            lock (ReportSummaryLock)
            {
                if (_regionsWithReportedError?.Contains($"{partitionTarget.DiskId}:{partitionTarget.RegionId}") ==
                    true)
                    return;
            }

            // Falls back to the raw display name when GetVolumeDisplayName returns nothing usable.
            var displayName = GetVolumeDisplayName(partitionTarget);
            if (string.IsNullOrWhiteSpace(displayName))
                displayName = partitionTarget.DisplayName ?? string.Empty;

            // An exception with a message adds it after the generic text, for example "Free space
            // not erased: access denied"; without one only the generic text is used.
            var message = failure == null || string.IsNullOrWhiteSpace(failure.Message)
                ? Strings.FreeSpaceNotErased
                : Strings.FreeSpaceNotErased + ": " + failure.Message;

            // Marked before the events are raised so another call for the same region sees it and
            // returns early.
            MarkRegionError(partitionTarget.DiskId, partitionTarget.RegionId);

            InsertItemsIntoReport?.Invoke(null,
                new InsertItemsIntoReportEventArgs(displayName, 0, message, partitionTarget.DiskId));

            FreeSpaceWipingChangedState?.Invoke(null, new ExecutionEventArgs(FreeSpaceWipingTask.Instance)
            {
                Result = false,
                Status = Strings.FreeSpaceNotErased,
                ErrMsg = message,
                ObjectName = displayName,
                DatagridViewLogRowMessage = displayName + ": " + message,
                DiskId = partitionTarget.DiskId,
                ExecutionFinished = true,
                RemainingTime = string.Empty
            });
        }

        /// <summary>
        /// Builds the label used in rows: the display name, the path in parentheses when the volume
        /// has no letter and the path differs from the name, and the file system in parentheses;
        /// for example "Data", path P and NTFS give "Data (P) (NTFS)". Null gives an empty string.
        /// </summary>
        private static string GetVolumeDisplayName(EraseTarget currentXmlFileSystemObject)
        {
            // Every label names the volume: its name, the path of a volume without a letter, and the file system.
            var displayName = currentXmlFileSystemObject?.DisplayName ?? string.Empty;

            if (currentXmlFileSystemObject is PartitionTarget partition)
            {
                // The case-insensitive comparison avoids "P (P)" when the display name already is
                // the path.
                if (string.IsNullOrWhiteSpace(partition.VolumeLetter) && !string.IsNullOrWhiteSpace(partition.Path) &&
                    !string.Equals(displayName, partition.Path, StringComparison.OrdinalIgnoreCase))
                    displayName = string.IsNullOrWhiteSpace(displayName)
                        ? partition.Path
                        : displayName + " (" + partition.Path + ")";

                if (!string.IsNullOrWhiteSpace(partition.FileSystem))
                    displayName = displayName + " (" + partition.FileSystem + ")";
            }

            // A whitespace-only result is normalised to an empty string.
            if (!string.IsNullOrWhiteSpace(displayName))
                return displayName;

            return string.Empty;
        }

        /// <summary>
        /// Set through SetCbLockVolume while a question is shown and read right after it; reset
        /// before each prompt so a previous answer's checkbox is not reused.
        /// </summary>
        static bool rememberDecision = false;

        /// <summary>
        /// Handles prompts from the helper; only the forced dismount prompt is answered, any other
        /// reason returns sepaUnknown.
        /// </summary>
        private static ESafeErasePromptAnswer PromptCallback(PROMPT_CALLBACK args)
        {
            rememberDecision = false; // just to be sure

            // The answer comes from the remembered setting, a dialog, or silent mode: continue
            // means unlock, ignore skips the volume, retry asks the helper to try again.
            if (args.iPromptReason == ESafeErasePrompt.sepForceDismount)
            {
                if (MessageChannel.QuestionEventListenersExist)
                {
                    var currentXmlFileSystemObject = GetXmlFileSystemObjectByDiskIdAndRegionId(args.iDiskId, args.iRegionId);
                    // An unknown disk or region shows an empty name in the text.
                    var info = string.Format(Strings.DismountVolumeText, currentXmlFileSystemObject?.DisplayName ?? "");

                    var q = new MessageChannel.QuestionEventArgs();
                    q.QuestionParameters.Caption = Strings.UnlockDrive;
                    q.QuestionParameters.MessageText = info;
                    q.QuestionParameters.ButtonRightText = Strings.Unlock;
                    q.QuestionParameters.ButtonRightResult = Strings.Yes;
                    // Each button gets a result string and a keyboard character, the first
                    // character of a localised abbreviation.
                    q.QuestionParameters.ButtonRightResultChar = Strings.UnlockAbbreviation[0];
                    q.QuestionParameters.ButtonMiddleText = Strings.Retry;
                    q.QuestionParameters.ButtonMiddleResult = Strings.Retry;
                    q.QuestionParameters.ButtonMiddleResultChar = Strings.RetryAbbreviation[0];
                    q.QuestionParameters.ButtonLeftText = Strings.Ignore;
                    q.QuestionParameters.ButtonLeftResult = Strings.Ignore;
                    q.QuestionParameters.ButtonLeftResultChar = Strings.IgnoreAbbreviation[0];
                    q.QuestionParameters.MessageIcon = MessageChannel.EIcon.Question;
                    q.QuestionParameters.DefaultDialogResult = Strings.Yes;
                    q.QuestionParameters.ShowRememberchk = true;

                    // read from config if remembered or not
                    if (SharedConfig.UserSettings.CbLockVolume == "AlwaysAsk")
                    {
                        MessageChannel.SendQuestionEvent(q, true);

                        // A checked remember box turns Unlock or Ignore into a stored setting, so
                        // later prompts of the run and later runs answer without asking.
                        if (rememberDecision)
                        {
                            if (MessageChannel.PressedButtonResult == Strings.Yes)
                            {
                                SharedConfig.UserSettings.CbLockVolume = "AlwaysUnlock";
                                return ESafeErasePromptAnswer.sepaContinue;
                            }
                            else if (MessageChannel.PressedButtonResult == Strings.Ignore)
                            {
                                SharedConfig.UserSettings.CbLockVolume = "AlwaysIgnore";
                                return ESafeErasePromptAnswer.sepaIgnore;
                            }
                            else if (MessageChannel.PressedButtonResult == Strings.Retry)
                            {
                                SharedConfig.UserSettings.CbLockVolume = "AlwaysAsk"; //no retry decision remember, its not possible
                                return ESafeErasePromptAnswer.sepaRetry;
                            }
                            else
                                return ESafeErasePromptAnswer.sepaIgnore; //if gui is closed for unknown reasons

                        }
                        else
                        {
                            // Without remembering, the same mapping is used for this prompt only.
                            if (MessageChannel.PressedButtonResult == Strings.Yes)
                                return ESafeErasePromptAnswer.sepaContinue;
                            else if (MessageChannel.PressedButtonResult == Strings.Ignore)
                                return ESafeErasePromptAnswer.sepaIgnore;
                            else if (MessageChannel.PressedButtonResult == Strings.Retry)
                                return ESafeErasePromptAnswer.sepaRetry;
                            else
                                return ESafeErasePromptAnswer.sepaIgnore;//if gui is closed for unknown reasons
                        }

                    }
                    else if (SharedConfig.UserSettings.CbLockVolume == "AlwaysUnlock")
                        return ESafeErasePromptAnswer.sepaContinue;
                    else if (SharedConfig.UserSettings.CbLockVolume == "AlwaysIgnore")
                        return ESafeErasePromptAnswer.sepaIgnore;
                    else
                        return ESafeErasePromptAnswer.sepaRetry; //if xml is very very wrong

                }
                else
                    return ESafeErasePromptAnswer.sepaIgnore; // in silent mode q.QuestionEventListenersExist == false, always ignore
            }
            return ESafeErasePromptAnswer.sepaUnknown;
        }

        /// <summary>
        /// Called from outside with the state of the remember checkbox; the prompt methods read it
        /// after their question returns.
        /// </summary>
        public static void SetCbLockVolume(bool remember)
        {
            rememberDecision = remember;
        }

        /// <summary>
        /// Decides once per disk/volume region, before the erasure threads are started, if a found shadow copy
        /// blocks the free space wiping and the user has to be asked.
        /// </summary>
        internal static Dictionary<string, bool> DecideShadowCopies(IEnumerable<EraseTarget> targets,
            Func<PartitionTarget, ShadowCopySummary> getShadowCopies, Func<bool> canAskUser = null)
        {
            var decision = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            // Only partition targets are considered; other targets get no entry, which later reads
            // as "keep".
            foreach (var partition in targets.OfType<PartitionTarget>())
            {
                // On a stop the remaining regions get no entry, and ShadowCopiesToDelete returns
                // false for them.
                if (MessageChannel.StopProcessingRequested)
                    break;

                var key = $"{partition.DiskId}:{partition.RegionId}";
                // Two targets for the same disk and region are decided once, so the user is asked
                // at most once per region.
                if (!decision.ContainsKey(key))
                    decision[key] = DecideShadowCopiesOf(partition, getShadowCopies,
                        canAskUser ?? (() => CanAskUser));
            }

            return decision;
        }

        /// <summary>
        /// Questions are only possible outside silent mode and while a listener is attached.
        /// </summary>
        private static bool CanAskUser => !CommandLineArgs.StartInSilentMode && MessageChannel.QuestionEventListenersExist;

        /// <summary>
        /// Decides one region: "AlwaysDelete" returns true without looking for shadow copies,
        /// "AlwaysAsk" looks for them and asks, and every other setting keeps them.
        /// </summary>
        private static bool DecideShadowCopiesOf(PartitionTarget target,
            Func<PartitionTarget, ShadowCopySummary> getShadowCopies, Func<bool> canAskUser)
        {
            switch (SharedConfig.UserSettings.ShadowCopies)
            {
                case "AlwaysDelete":
                    return true;
                case "AlwaysAsk":
                    if (!canAskUser())
                        // silent mode must not block on an invisible window: remembered "ask" means keep
                        return false;
                    break;
                default:
                    return false;
            }

            // Only queried in the ask case, so the other settings never enumerate shadow copies.
            var shadowCopies = getShadowCopies(target);
            // A null summary or a count of zero keeps the copies without asking.
            if (shadowCopies is not { Count: > 0 })
                return false;

            return AskToDeleteShadowCopies(target, shadowCopies);
        }

        /// <summary>
        /// Shows the keep or delete question for one volume with the count and the oldest date, and
        /// returns true only when the user picked delete.
        /// </summary>
        internal static bool AskToDeleteShadowCopies(PartitionTarget target, ShadowCopySummary shadowCopies)
        {
            // Without an oldest timestamp the date is shown as a dash.
            var oldest = shadowCopies.OldestUtc?.ToLocalTime().ToString("d", CurrentCulture) ?? "–";
            var volumeName = GetVolumeDisplayName(target);

            var q = new MessageChannel.QuestionEventArgs();
            q.QuestionParameters.Caption = Strings.ShadowCopies;
            q.QuestionParameters.MessageText = string.Format(CurrentCulture, Strings.ShadowCopies_Question, volumeName,
                shadowCopies.Count, oldest);
            // keeping is the safe answer, so it is the suggested one
            q.QuestionParameters.ButtonRightText = Strings.ShadowCopies_Keep;
            q.QuestionParameters.ButtonRightResult = Strings.No;
            q.QuestionParameters.ButtonRightResultChar = Strings.NoAbbreviation[0];
            q.QuestionParameters.ButtonMiddleText = Strings.ShadowCopies_Delete;
            q.QuestionParameters.ButtonMiddleResult = Strings.Yes;
            q.QuestionParameters.ButtonMiddleResultChar = Strings.YesAbbreviation[0];
            // The left button is left empty, so only keep and delete are offered.
            q.QuestionParameters.ButtonLeftText = string.Empty;
            q.QuestionParameters.ButtonLeftResult = string.Empty;
            q.QuestionParameters.MessageIcon = MessageChannel.EIcon.Warning;
            q.QuestionParameters.DefaultDialogResult = Strings.No;
            q.QuestionParameters.ShowRememberchk = true;

            // Cleared before asking so only the checkbox of this dialog is stored.
            rememberDecision = false;
            MessageChannel.SendQuestionEvent(q, true);
            // Any result other than Yes, including a closed dialog, counts as keep.
            var delete = MessageChannel.PressedButtonResult == Strings.Yes;

            // A remembered choice is saved as "AlwaysDelete" or "AlwaysKeep"; since only
            // "AlwaysDelete" and "AlwaysAsk" are handled specially, "AlwaysKeep" takes the keep
            // branch from then on.
            if (rememberDecision)
                SharedConfig.UserSettings.ShadowCopies = delete ? "AlwaysDelete" : "AlwaysKeep";
            rememberDecision = false; // just to be sure, like everywhere else

            ServiceInterface.WriteToLog($"Shadow copies of {volumeName}: {shadowCopies.Count}, the user chose to {(delete ? "delete" : "keep")} them before the erasure");

            return delete;
        }

        /// <summary>
        /// Reads the decision made before the threads started; a missing map, for example in
        /// analysis mode, or a missing key means keep.
        /// </summary>
        private static bool ShadowCopiesToDelete(int diskId, int regionId)
        {
            return _deleteShadowCopies?.TryGetValue($"{diskId}:{regionId}", out var delete) == true && delete;
        }

        /// <summary>Reports on the volume row: shadow copies removed before the wiping and the ones that block it.</summary>
        private static void ReportShadowCopies(FreeSpaceWipingCallbackData args, EraseTarget target)
        {
            // A null found count counts as zero.
            var followed = args.ShadowCopiesFound ?? 0;
            // The deleted count is capped at the found count: 5 found and 7 deleted reports 5
            // deleted and 0 remaining, 5 found and 2 deleted reports 2 and 3.
            var deleted = Math.Min(args.ShadowCopiesDeleted, followed);
            var remaining = followed - deleted;
            Controller.ErasureRecord?.ReportShadowCopies(target, followed, deleted);
            Controller.ErasureRecord?.ReportShadowCopiesRemaining(target, remaining);
            var volumeName = GetVolumeItemName(target, Strings.ShadowCopies);

            // Each count gets its own row only when it is above zero.
            if (deleted > 0)
                ReportShadowCopyRow(args.DiskId, volumeName,
                    string.Format(CurrentCulture, Strings.ShadowCopies_Deleted, deleted), false);

            // Remaining copies are a warning only where deletion was chosen for the region, since
            // some were then left despite that choice; when keeping was chosen they are shown as
            // normal information.
            if (remaining > 0)
                ReportShadowCopyRow(args.DiskId, volumeName,
                    string.Format(CurrentCulture, Strings.ShadowCopies_Remaining, remaining),
                    ShadowCopiesToDelete(args.DiskId, args.RegionId));
        }

        /// <summary>
        /// Inserts a shadow copy row and raises a matching state event; the row never marks the
        /// volume as failed, only optionally as a warning.
        /// </summary>
        private static void ReportShadowCopyRow(int diskId, string objectName, string message, bool warning)
        {
            InsertItemsIntoReport?.Invoke(null, new InsertItemsIntoReportEventArgs(objectName, 0, message, diskId));

            FreeSpaceWipingChangedState?.Invoke(null, new ExecutionEventArgs(FreeSpaceWipingTask.Instance)
            {
                Result = true,
                IsWarning = warning,
                Status = Strings.ShadowCopies,
                ErrMsg = warning ? message : null,
                ObjectName = objectName,
                DatagridViewLogRowMessage = objectName + ": " + message,
                DiskId = diskId
            });
        }

        /// <summary>
        /// Maps the step flags to a status text; the checks run in a fixed order and the first set
        /// flag wins, with RunComplete checked first so the final callback always reads as
        /// finished.
        /// </summary>
        private static string GetStatus(FreeSpaceWipingCallbackData args)
        {
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.RunComplete))
                return Strings.FreeSpaceErased;

            // Within each phase the order is enumerate, start, erase, complete.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipEnum))
                return Strings.EnumeratingClusterTips;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipStartErase))
                return Strings.ClusterTipsEraseStart;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipErase))
                return Strings.ErasingClusterTips;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipCompleteErase))
                return Strings.FinishedDeletedClusterTips;

            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATEnum))
                return Strings.EnumeratingFATRecords;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATStartErase))
                return Strings.FATStart;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATErase))
                return Strings.ErasingFATRecords;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATCompleteErase))
                return Strings.FATEraseComplete;

            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTEnum))
                return Strings.EnumeratingMFTRecords;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTStartErase))
                return Strings.MFTStart;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTErase))
                return Strings.ErasingMFTRecords;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTCompleteErase))
                return Strings.MFTEraseComplete;

            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceEnum))
                return Strings.EnumeratingFreeSpace;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceStartErase))
                return Strings.FreeSpaceEraseStarted;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceErase))
                return Strings.ErasingFreeSpace;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceCompleteErase))
                return Strings.FreeSpaceErased;

            // No known flag gives an empty status, which the error row naming in the callback
            // handles.
            return string.Empty;
        }
    }
}
