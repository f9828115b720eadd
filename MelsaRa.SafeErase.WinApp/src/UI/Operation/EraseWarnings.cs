/*
 * Gates the start of an erase. Show runs three confirmation dialogs in fixed order (disk wipe,
 * running programs, free-space wipe) and stops at the first refusal. MayStartErase refuses while
 * an erase is running; when elevation is needed it asks to restart as administrator, or restarts
 * directly, and returns false in every such case. The dialogs read
 * TasksToExecute.MarkedForExecution, so that list must be filled before Show is called.
 */
using System;
using System.Linq;
using System.Windows;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Services.Migration;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.SafeErase.WinApp.UI.Operation;

#nullable disable warnings

/// <summary>
/// The pre-erase gates: the confirmation warnings of the erase (drive wipe prompt, open-process
/// prompts, free-space wiping prompt) and the erase start checks.
/// </summary>
internal static class EraseWarnings
{
    /// <summary>Shows the warnings; true means the erase should be started, false the user cancelled.</summary>
    public static bool Show()
    {
        if (!ShowEraseDiskWarning())
            return false;

        if (!ShowRunningProcessWarning())
            return false;

        // The first two gates can only cancel; the result of the free-space gate is the overall
        // answer.
        return ShowVistaFreeSpaceWipeWarning();
    }

    /// <summary>True while an erase operation is running.</summary>
    public static bool IsEraseRunning =>
        MelsaRa.SafeErase.Function.Orchestration.Controller.IsBusy
        || (MainWindow.Instance?.IsEraseOperationRunning ?? false);

    /// <summary>
    /// Runs both erase start gates: starting a second erase while one is running is refused.
    /// </summary>
    public static bool MayStartErase() => MayStartErase(null);

    /// <summary>
    /// Runs both erase start gates; <paramref name="continueWith"/> switches gate 2 into the
    /// auto-continuing restart path, <paramref name="tasks"/> are the planned tasks of the erase.
    /// </summary>
    public static bool MayStartErase(ConfirmedErase continueWith, System.Collections.Generic.IReadOnlyCollection<MelsaRa.SafeErase.Function.Tasks.BaseTask> tasks = null)
    {
        if (IsEraseRunning)
        {
            LoggingService.WriteToLog("Erase start refused: an erase operation is already running (QUALERIO-849)");
            _ = MessageBoxEx.Show(Strings.Op_RunningStartRefused,
                Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // A null task list is replaced by an empty collection before the elevation check.
        return HasRightsToErase(continueWith, tasks ?? []);
    }

    /// <summary>
    /// True when the planned erase cannot run without administration.
    /// </summary>
    /// <remarks>
    /// Delegates the rule to <see cref="ServiceInterface.ErasingNeedsElevation"/>.
    /// </remarks>
    public static bool ErasingNeedsElevationFor(System.Collections.Generic.IReadOnlyCollection<MelsaRa.SafeErase.Function.Tasks.BaseTask> tasks) =>
        ServiceInterface.ErasingNeedsElevation(CommonUtilities.UserIsAdministrator, UnelevatedProcess.CanElevateAsSameUser, tasks);

    /// <summary>
    /// When the erase needs elevation, restarts the program as administrator: with
    /// <paramref name="continueWith"/> set directly, continuing with the confirmed erase; otherwise
    /// after asking the user. The erase does not start in this process.
    /// </summary>
    private static bool HasRightsToErase(ConfirmedErase continueWith, System.Collections.Generic.IReadOnlyCollection<MelsaRa.SafeErase.Function.Tasks.BaseTask> tasks)
    {
        // No elevation needed is the only path that returns true.
        if (!ErasingNeedsElevationFor(tasks))
            return true;

        if (continueWith != null)
        {
            LoggingService.WriteToLog("Erase start: the program runs without elevation, the Agent service erases only for administrators; restarting as administrator, the new program continues with the confirmed erase");
            // A restart failure only adds a log entry; false is returned whatever the restart
            // outcome.
            if (!((App)Application.Current).RestartApp(restartAsAdmin: true, continueWith: continueWith))
                LoggingService.WriteToLog("Restart as administrator failed or the UAC prompt was declined, nothing is erased");
            return false;
        }

        LoggingService.WriteToLog("Erase start: the program runs without elevation, the Agent service erases only for administrators; asking to restart as administrator");
        var result = MessageBoxEx.Show(
            Strings.Erase_NeedsAdmin_Msg,
            Strings.ServiceNotStarted_AskToRestart_Title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer other than Yes, including closing the box, cancels.
        if (result != MessageBoxResult.Yes)
        {
            LoggingService.WriteToLog("Restart as administrator declined, nothing is erased");
            return false;
        }

        if (!((App)Application.Current).RestartApp(restartAsAdmin: true))
            LoggingService.WriteToLog("Restart as administrator failed or the UAC prompt was declined, nothing is erased");
        return false;
    }

    private static bool ShowVistaFreeSpaceWipeWarning()
    {
        // The dialog appears only when some free-space task has targets that are not exactly one
        // SSD disk target. Example: a single task wiping one SSD disk shows nothing and returns
        // true.
        if (!TasksToExecute.MarkedForExecution.OfType<FreeSpaceWipingTask>().Any(action =>
        {
            var targets = action.GetAllTargets();
            return !targets.Any(t => t is DiskTarget { DiskType: XmlDiskType.SSD }) ||
                   targets.Count() != 1;
        }))
        {
            return true;
        }

        var customMessageWindow = new CustomMessageWindow(Strings.FreeSpaceWipingWarningVista, setToYesNo: false);
        // Closing the dialog without a result counts as cancel.
        return customMessageWindow.ShowDialog() ?? false;
    }

    private static bool ShowEraseDiskWarning()
    {
        // Only the first disk-erase task with at least one disk target is confirmed; its answer
        // ends the check, and later tasks are never examined.
        foreach (var task in TasksToExecute.MarkedForExecution)
        {

            if (task is DiskEraseTask)
            {
                var diskNames = "";
                var numberOfDisks = 0;
                foreach (var target in task.GetAllTargets())
                {
                    if (target is DiskTarget diskTarget)
                    {
                        if (numberOfDisks >= 1)
                        {
                            // Each disk adds "DisplayName (Disk id)", with names after the first
                            // on a new line.
                            diskNames = diskNames + Environment.NewLine + diskTarget.DisplayName.Trim() +
                            " (Disk " + diskTarget.DiskId + ")";
                        }
                        else
                        {
                            diskNames = diskNames + diskTarget.DisplayName.Trim() +
                            " (Disk " + diskTarget.DiskId + ")";
                        }
                        numberOfDisks++;
                    }
                }
                // One disk uses the singular message and several the plural; a dialog closed
                // without a result cancels.
                if (numberOfDisks == 1)
                {
                    var wipeDriveWarningWindow = new CustomMessageWindow(string.Format(Strings.WarningDriveWillBeDeleted, diskNames));
                    _ = wipeDriveWarningWindow.ShowDialog();
                    return wipeDriveWarningWindow.DialogResult.GetValueOrDefault();
                }

                if (numberOfDisks > 1)
                {
                    var wipeDriveWarningWindow = new CustomMessageWindow(string.Format(Strings.WarningDrivesWillBeDeleted, diskNames));
                    _ = wipeDriveWarningWindow.ShowDialog();
                    return wipeDriveWarningWindow.DialogResult.GetValueOrDefault();
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Shows one warning per task whose processes are running, but skips a task that shares a
    /// process name with a task already warned about.
    /// </summary>
    private static bool ShowRunningProcessWarning()
    {
        var alreadyLimitedProcesses = new System.Collections.Generic.List<string>();
        foreach (var task in TasksToExecute.MarkedForExecution)
        {
            var alreadyLimited = false;

            foreach (var limitedProcessName in alreadyLimitedProcesses)
            {
                // Once any name is recorded, a null recorded name or a task with no process names
                // counts as already warned.
                if (limitedProcessName == null || task.ProcessNames == null ||
                    task.ProcessNames.Contains(limitedProcessName))
                {
                    alreadyLimited = true;
                    break;
                }
            }

            if (!alreadyLimited && CommonUtilities.ProcessesFound(task.ProcessNames))
            {
                var processWarningWindow = new CustomMessageWindow(string.Format(Strings.ProcessIsRunningWarning, task.ProgramName));
                _ = processWarningWindow.ShowDialog();

                // Closing or declining any one warning cancels the whole erase.
                if (!processWarningWindow.DialogResult.HasValue || !processWarningWindow.DialogResult.Value)
                    return false;

                // Names are recorded only after the user accepts, so later tasks using those
                // processes are not asked again.
                if (task.ProcessNames != null)
                    alreadyLimitedProcesses.AddRange(task.ProcessNames);
            }
        }
        return true;
    }
}
