/*
 * Turns erase-engine progress events into the percentage and current-item index shown on the erase
 * screen. The constructor counts children per group from the planned tasks: Windows and app files,
 * internet files, and disk, file and free-space targets. Update finds the running task in
 * TasksToExecute.MarkedForExecution from the event's TaskCount, picks that group's child count and
 * an index, and then UpdateProgress folds the event's percentage into the stored total. In
 * auto-clean mode Update delegates to GetValuesForClean, which derives the index from TaskCount
 * offsets chosen by the user's analysis settings. _currentChildTaskNumber and
 * _lastReportedProgress carry over between events, so one tracker must receive the events of one
 * operation in order.
 */
using System;
using System.Linq;
using MelsaRa.SafeErase.Function.Configuration;
using static MelsaRa.SafeErase.Function.Orchestration.Controller;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.WinApp.Services.Migration;

namespace MelsaRa.SafeErase.WinApp.UI.Operation;

#nullable disable warnings

/// <summary>
/// Encapsulates the early-return progress calculation for an erase operation. Holds the per-type
/// child task counters and granular progress tracking; <see cref="Update"/> maps an engine event to
/// the current overall progress, while <see cref="TotalItems"/> and <see cref="DisplayProgress"/>
/// expose the values the UI binds to.
/// </summary>
internal sealed class EraseProgressTracker
{
    /// <summary>
    /// Child counters set by the constructor; the two group counters count one per planned task
    /// whose Parent is that group task.
    /// </summary>
    private int _childTaskCountWinApp;
    private int _childTaskCountInternet;
    private int _childTaskCountOther;
    /// <summary>
    /// Number of groups, 0 to 3, that have at least one planned task; UpdateProgress ignores every
    /// event while it is 0.
    /// </summary>
    private readonly int _mainTaskCount;
    private readonly bool _isAutoClean;
    /// <summary>
    /// Raw percentage; the Progress and DisplayProgress getters clamp it on read.
    /// </summary>
    private int _progressPercentageTotal;
    /// <summary>
    /// Last matched child index; it persists across events and is the fallback for a free-space
    /// event whose status names no sub-step.
    /// </summary>
    private int _currentChildTaskNumber;
    /// <summary>
    /// Last percentage taken from the engine; a value of 100 marks a finished task, and the next
    /// event starts from scratch.
    /// </summary>
    private double _lastReportedProgress;

    /// <summary>
    /// Pre-scans the planned tasks for each task type's child (target) count.
    /// </summary>
    public EraseProgressTracker(System.Collections.Generic.IEnumerable<BaseTask> tasks, bool isAutoClean)
    {
        _isAutoClean = isAutoClean;

        var mainTaskWindowsAndAppFiles = 0;
        var mainTaskInternetFiles = 0;
        var mainTaskOthers = 0;

        // The checks are independent ifs, so one task can add to both the "other" counter and a
        // group counter if its Parent is a group task.
        foreach (var task in tasks)
        {
            if (task is DiskEraseTask or DeleteFilesFoldersTask)
            {
                // Each target of a disk or file/folder task is one child.
                _childTaskCountOther += task.GetAllTargets().Count();
                mainTaskOthers = 1;
            }

            if (task is FreeSpaceWipingTask)
            {
                var numberOfSubtasks = 0;
                // Each enabled free-space sub-step is one more child per target; free-space wiping
                // itself only counts for an administrator. Example: 2 targets, cluster tips and
                // MFT on, not admin: 2 × 2 = 4 children.
                if (SharedConfig.UserSettings.EraseClusterTips)
                    numberOfSubtasks++;
                if (SharedConfig.UserSettings.EraseMFT)
                    numberOfSubtasks++;
                if (SharedConfig.UserSettings.EraseFreeSpace && CommonUtilities.UserIsAdministrator)
                    numberOfSubtasks++;

                _childTaskCountOther += task.GetAllTargets().Count() * numberOfSubtasks;
                mainTaskOthers = 1;
            }

            if (task.Parent is DeleteInternetFilesTask)
            {
                _childTaskCountInternet++;
                mainTaskInternetFiles = 1;
            }

            if (task.Parent is DeleteWindowsAndAppFilesTask)
            {
                _childTaskCountWinApp++;
                mainTaskWindowsAndAppFiles = 1;
            }
        }

        // Example: an internet-files child plus a free-space task gives 1 + 0 + 1 = 2 groups.
        _mainTaskCount = mainTaskWindowsAndAppFiles + mainTaskInternetFiles + mainTaskOthers;
    }

    /// <summary>Total number of erase targets across all task types; the binding source for the items count.</summary>
    public int TotalItems => _childTaskCountWinApp + _childTaskCountInternet + _childTaskCountOther;

    /// <summary>Progress percentage to display, clamped to 100 with a minimum of 4%.</summary>
    public int DisplayProgress => Math.Max(4, Math.Min(100, _progressPercentageTotal));

    /// <summary>Current progress percentage, clamped to 100.</summary>
    public int Progress => Math.Min(100, _progressPercentageTotal);

    /// <summary>
    /// Marks the operation as finished: sets the progress to 100.
    /// </summary>
    public void SetFinished() => _progressPercentageTotal = 100;

    /// <summary>
    /// Applies one engine progress event and returns the new child-task number; <c>null</c> signals
    /// the early-return path where the progress is left untouched.
    /// </summary>
    public int? Update(EngineProgressEventArgs e)
    {
        // Auto-clean returns an index across all groups and returns 0 rather than null when the
        // task lookup fails.
        if (_isAutoClean)
            return GetValuesForClean(e);

        var childTaskCount = 0;
        var progressPercentageCurrentSubtask = 0;
        // TaskCount is one-based here; TaskCount 3 selects the third marked task, and TaskCount 0
        // gives index -1, which the lookup rejects.
        var task = GetTaskSafely(e.Progress.TaskCount - 1, e);

        // A progress event whose task index lies outside the executed task list leaves the
        // progress as it is.
        if (task == null)
            return null;

        var parentTask = task.Parent;

        if (parentTask is DeleteWindowsAndAppFilesTask)
        {
            childTaskCount = _childTaskCountWinApp;
            // For group children the index is the task's position in the whole execution list, not
            // its position within the group.
            _currentChildTaskNumber = e.Progress.TaskCount - 1;
            progressPercentageCurrentSubtask = _currentChildTaskNumber;
        }
        else if (parentTask is DeleteInternetFilesTask)
        {
            childTaskCount = _childTaskCountInternet;
            _currentChildTaskNumber = e.Progress.TaskCount - 1;
            progressPercentageCurrentSubtask = _currentChildTaskNumber;
        }
        else if (task is DeleteFilesFoldersTask)
        {
            // Without a current object this returns 0 before UpdateProgress, so the percentage is
            // left unchanged.
            if (e.Progress.CurrentObject == null)
                return progressPercentageCurrentSubtask;

            childTaskCount = _childTaskCountOther;
            var selectedTargets = task.UserSelectedEraseTargets?.ToList();
            if (selectedTargets != null)
            {
                // The first target that matches wins. If none matches, 0 is returned while
                // _currentChildTaskNumber keeps its previous value.
                for (var i = 0; i < selectedTargets.Count; i++)
                {
                    var current = selectedTargets[i];

                    // A folder matches only when its path followed by a backslash occurs in the
                    // current object.
                    if (current is MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets.FolderTarget folderTarget &&
                        e.Progress.CurrentObject.Contains(folderTarget.Path + "\\"))
                    {
                        _currentChildTaskNumber = i;
                        progressPercentageCurrentSubtask = _currentChildTaskNumber;
                        break;
                    }

                    if (current is MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets.FileTarget fileTarget &&
                        e.Progress.CurrentObject.Contains(fileTarget.Path))
                    {
                        _currentChildTaskNumber = i;
                        progressPercentageCurrentSubtask = _currentChildTaskNumber;
                        break;
                    }

                    // Catch-all for any target type: plain substring match on Path.
                    if (e.Progress.CurrentObject.Contains(current.Path))
                    {
                        _currentChildTaskNumber = i;
                        progressPercentageCurrentSubtask = _currentChildTaskNumber;
                        break;
                    }
                }
            }
        }
        else if (task is FreeSpaceWipingTask)
        {
            childTaskCount = _childTaskCountOther;
            var selectedTargets = task.UserSelectedEraseTargets?.ToList();
            if (selectedTargets != null)
            {
                // The previous index is passed in and comes back unchanged when the status names
                // no sub-step.
                var freeSpaceChildNumber = GetFreeSpaceChildNumber(e, selectedTargets, childTaskCount, _currentChildTaskNumber);
                if (freeSpaceChildNumber.HasValue)
                {
                    _currentChildTaskNumber = freeSpaceChildNumber.Value;
                    progressPercentageCurrentSubtask = _currentChildTaskNumber;
                }
            }
        }
        else // DiskEraseTask and anything else
        {
            childTaskCount = _childTaskCountOther;
            var selectedTargets = task.UserSelectedEraseTargets?.ToList();
            if (selectedTargets != null)
            {
                for (var i = 0; i < selectedTargets.Count; i++)
                {
                    // When CurrentObject is null, the comparison with false fails, so target 0 is
                    // chosen instead of being skipped.
                    if (e.Progress.CurrentObject?.Contains(selectedTargets[i].DisplayName) == false)
                        continue;

                    _currentChildTaskNumber = i;
                    progressPercentageCurrentSubtask = _currentChildTaskNumber;
                    break;
                }
            }
        }

        // The percentage is updated with the group's child count even when no target matched.
        UpdateProgress(e, childTaskCount);
        return progressPercentageCurrentSubtask;
    }

    /// <summary>
    /// Computes the index for auto-clean. With all three analyses on, internet children are
    /// numbered after the "other" children, and Windows children after both. Example: 3 other
    /// children and TaskCount 5 give a current subtask of 5 − 3 − 1 = 1. What is returned is
    /// progressPercentageSubTasksTotal, which is TaskCount − 1 for group children and the
    /// free-space result, or 0, otherwise.
    /// </summary>
    private int GetValuesForClean(EngineProgressEventArgs e)
    {
        var childTaskCount = 0;
        var progressPercentageCurrentSubtask = 0;
        var progressPercentageSubTasksTotal = 0;
        var task = GetTaskSafely(e.Progress.TaskCount - 1, e);
        // A failed lookup returns 0, and the percentage stays as it was.
        if (task == null)
            return 0;

        var parentTask = task.Parent;
        // Settings are read again on each event, so a change during the run affects later events.
        var settings = new UserSettingsView();

        if (settings.Browser && settings.Windows && settings.FreeSpace)
        {
            if (parentTask is DeleteInternetFilesTask)
            {
                childTaskCount = _childTaskCountInternet;
                progressPercentageCurrentSubtask = e.Progress.TaskCount - _childTaskCountOther - 1;
                progressPercentageSubTasksTotal = e.Progress.TaskCount - 1;
            }
            else if (parentTask is DeleteWindowsAndAppFilesTask)
            {
                childTaskCount = _childTaskCountWinApp;
                progressPercentageCurrentSubtask = e.Progress.TaskCount - _childTaskCountOther - _childTaskCountInternet - 1;
                progressPercentageSubTasksTotal = e.Progress.TaskCount - 1;
            }
            else
            {
                childTaskCount = _childTaskCountOther;
                // progressPercentageCurrentSubtask is still 0 here, so a status that names no
                // sub-step yields 0.
                ApplyFreeSpace(e, task, childTaskCount, ref progressPercentageCurrentSubtask, ref progressPercentageSubTasksTotal);
            }
        }
        else if ((settings.Browser && settings.FreeSpace) || (settings.Windows && settings.FreeSpace))
        {
            if (parentTask is DeleteInternetFilesTask)
            {
                childTaskCount = _childTaskCountInternet;
                progressPercentageCurrentSubtask = e.Progress.TaskCount - _childTaskCountOther - 1;
                progressPercentageSubTasksTotal = e.Progress.TaskCount - 1;
            }
            else if (parentTask is DeleteWindowsAndAppFilesTask)
            {
                childTaskCount = _childTaskCountWinApp;
                progressPercentageCurrentSubtask = e.Progress.TaskCount - _childTaskCountOther - 1;
                progressPercentageSubTasksTotal = e.Progress.TaskCount - 1;
            }
            else
            {
                childTaskCount = _childTaskCountOther;
                ApplyFreeSpace(e, task, childTaskCount, ref progressPercentageCurrentSubtask, ref progressPercentageSubTasksTotal);
            }
        }
        else if (settings.Windows && settings.Browser)
        {
            // With browser and Windows analysis on but free space off, a task whose parent is
            // neither group leaves the child count at 0. UpdateProgress then does nothing, and 0
            // is returned.
            if (parentTask is DeleteInternetFilesTask)
            {
                childTaskCount = _childTaskCountInternet;
                progressPercentageCurrentSubtask = e.Progress.TaskCount - 1;
                progressPercentageSubTasksTotal = e.Progress.TaskCount - 1;
            }
            if (parentTask is DeleteWindowsAndAppFilesTask)
            {
                childTaskCount = _childTaskCountWinApp;
                progressPercentageCurrentSubtask = e.Progress.TaskCount - _childTaskCountInternet - 1;
                progressPercentageSubTasksTotal = e.Progress.TaskCount - 1;
            }
        }
        else if (parentTask is DeleteInternetFilesTask)
        {
            childTaskCount = _childTaskCountInternet;
            progressPercentageCurrentSubtask = e.Progress.TaskCount - 1;
            progressPercentageSubTasksTotal = e.Progress.TaskCount - 1;
        }
        else if (parentTask is DeleteWindowsAndAppFilesTask)
        {
            childTaskCount = _childTaskCountWinApp;
            progressPercentageCurrentSubtask = e.Progress.TaskCount - 1;
            progressPercentageSubTasksTotal = e.Progress.TaskCount - 1;
        }
        else
        {
            childTaskCount = _childTaskCountOther;
            // Reached by any task whose parent is not one of the two group tasks, whatever the
            // settings.
            ApplyFreeSpace(e, task, childTaskCount, ref progressPercentageCurrentSubtask, ref progressPercentageSubTasksTotal);
        }

        UpdateProgress(e, childTaskCount);
        return progressPercentageSubTasksTotal;
    }

    /// <summary>
    /// Both refs receive the same value when a target on the event's disk is found; otherwise both
    /// stay untouched.
    /// </summary>
    private static void ApplyFreeSpace(
        EngineProgressEventArgs e,
        BaseTask task,
        int childTaskCount,
        ref int currentChildTaskNumber,
        ref int currentChildTaskNumberForText)
    {
        var selectedTargets = task.UserSelectedEraseTargets?.ToList();
        if (selectedTargets == null)
            return;

        var freeSpaceChildNumber = GetFreeSpaceChildNumber(e, selectedTargets, childTaskCount, currentChildTaskNumber);
        if (freeSpaceChildNumber.HasValue)
        {
            currentChildTaskNumber = freeSpaceChildNumber.Value;
            currentChildTaskNumberForText = currentChildTaskNumber;
        }
    }

    /// <summary>
    /// Returns an index for the first target on the event's disk as per-target offset plus sub-step
    /// position. It returns null when no target's disk matches; a non-partition target uses disk id
    /// -1. Example: 6 children, 2 targets, target 1: offset 1 × (6 / 2) = 3, and with all three
    /// steps on, a status containing "MFT" gives 4. The integer division truncates, so 5 children
    /// over 2 targets gives a step of 2.
    /// </summary>
    private static int? GetFreeSpaceChildNumber(
        EngineProgressEventArgs e,
        System.Collections.Generic.List<MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets.EraseTarget> selectedTargets,
        int childTaskCount,
        int current)
    {
        for (var index = 0; index < selectedTargets.Count; index++)
        {
            var diskId = selectedTargets[index] is MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets.PartitionTarget partitionTarget
                ? partitionTarget.DiskId
                : -1;

            if (e.Progress.DiskId != diskId)
                continue;

            var status = e.Progress.CurrentStatus;
            var perTargetOffset = index * (childTaskCount / selectedTargets.Count);
            var hasCluster = status?.Contains("Cluster") == true || status?.Contains("cluster") == true;
            var hasMft = status?.Contains("MFT") == true || status?.Contains("FAT") == true;
            // The sub-step flags come from FreeSpaceWipingTask.Parameter, not from the user
            // settings the constructor reads.
            var erase = FreeSpaceWipingTask.Parameter;

            // An empty status or an enumeration status leaves the index unchanged.
            if (status != "" &&
                status != Resources.Properties.Strings.EnumeratingClusterTips &&
                status != Resources.Properties.Strings.EnumeratingFATRecords &&
                status != Resources.Properties.Strings.EnumeratingMFTRecords &&
                status != Resources.Properties.Strings.EnumeratingFreeSpace)
            {
                if (erase.EraseClusterTips && erase.EraseMFTRecords && erase.EraseFreeSpace)
                {
                    current = hasCluster
                        ? perTargetOffset
                        : hasMft ? 1 + perTargetOffset : 2 + perTargetOffset;
                }
                else if (erase.EraseClusterTips && erase.EraseMFTRecords && !erase.EraseFreeSpace)
                {
                    // Cluster tips and MFT without free-space wiping: an MFT/FAT status maps to
                    // offset + 1, and any other status maps to the offset.
                    current = hasCluster
                        ? perTargetOffset
                        : hasMft ? 1 + perTargetOffset : perTargetOffset;
                }
                else if (erase.EraseClusterTips || erase.EraseMFTRecords)
                {
                    // Only one of cluster tips or MFT, together with free-space wiping: that step
                    // maps to the offset and free-space wiping maps to offset + 1. With free-space
                    // wiping off, the index is unchanged.
                    if (erase.EraseFreeSpace)
                    {
                        current = hasCluster
                            ? perTargetOffset
                            : hasMft ? perTargetOffset : 1 + perTargetOffset;
                    }
                }
            }

            // The search stops at the first target on a matching disk, whether or not a step was
            // recognised.
            return current;
        }

        return null;
    }

    /// <summary>
    /// Tracks the running task's percentage only, not a weighted sum over tasks; a group with no
    /// children or no groups at all leaves it unchanged.
    /// </summary>
    private void UpdateProgress(EngineProgressEventArgs e, int childTaskCount)
    {
        if (childTaskCount == 0 || _mainTaskCount == 0)
            return;

        var currentProgress = e.Progress.ProgressInPercent;
        // After a task reached 100, the next event is taken as a new task even if lower. Example:
        // 100 then 20 sets the total to 20.
        if (_lastReportedProgress == 100)
        {
            _lastReportedProgress = 0;
            _progressPercentageTotal = Math.Min(100, currentProgress);
        }

        // Within a task only increases count: 60 followed by 40 stays 60.
        if (currentProgress > _lastReportedProgress)
        {
            _lastReportedProgress = currentProgress;
            _progressPercentageTotal = Math.Min(100, currentProgress);
        }
    }

    /// <summary>
    /// Safely retrieves a task from MarkedForExecution by index.
    /// Handles race conditions where the collection may have been cleared or resized
    /// between progress events (e.g., after operation cancellation).
    /// </summary>
    private static BaseTask GetTaskSafely(int index, EngineProgressEventArgs eventArgs)
    {
        try
        {
            // Reads the shared static list on every call; the bounds check also covers index -1
            // from TaskCount 0.
            var taskList = TasksToExecute.MarkedForExecution;
            if (index >= 0 && index < taskList.Count)
                return taskList[index];

            LoggingService.WriteToLog(
                $"Index out of range during progress update: index={index}, " +
                $"collection size={taskList.Count}, " +
                $"TaskCount={eventArgs.Progress.TaskCount}, " +
                $"CurrentTaskName={eventArgs.Progress.CurrentTaskName ?? "null"}. " +
                $"This can occur after operation cancellation.");

            return null;
        }
        catch (ArgumentOutOfRangeException ex)
        {
            LoggingService.WriteToLog($"ArgumentOutOfRangeException accessing MarkedForExecution[{index}]: {ex.Message}");
            CommonUtilities.LogException(ex);
            return null;
        }
    }

    /// <summary>
    /// Reads the user settings into tracker flags, keeping the UserSettings access in one place.
    /// </summary>
    private readonly struct UserSettingsView
    {
        public UserSettingsView()
        {
            Browser = SharedConfig.UserSettings.AnalyseBrowserData;
            Windows = SharedConfig.UserSettings.AnalyseTempWinData;
            FreeSpace = SharedConfig.UserSettings.ScanFreeSpace;
        }

        public bool Browser { get; }
        public bool Windows { get; }
        public bool FreeSpace { get; }
    }
}
