using System.Collections.Generic;
using System.Linq;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.WinApp.UI.Files;

/// <summary>
/// Applies the Erase Files dialog's selection of individual files and folders to
/// <see cref="DeleteFilesFoldersTask"/>.
/// </summary>
internal static class FilesEraseJob
{
    public static List<string> PathsOf(IEnumerable<FileSystemObjectDataGridViewRow> rows) => [.. rows.Select(row => row.FullName)];

    /// <summary>
    /// Replaces the task's selection with <paramref name="paths"/> and registers
    /// the task for execution. Returns whether there is anything to erase.
    /// </summary>
    public static bool ApplyToTask(IReadOnlyCollection<string> paths)
    {
        var task = DeleteFilesFoldersTask.Instance;
        // The old selection is always cleared first, so an empty list leaves the task with no
        // targets.
        task?.ClearSelectedObjects();

        if (paths.Count > 0)
            task?.AddObjectNamesToSelectedObjects([.. paths], true);

        // The count is checked on the task rather than on the paths, because the task decides
        // which names become erase targets.
        if (task?.UserSelectedEraseTargets?.Count > 0)
        {
            if (TasksToExecute.Add(task)) return true;

            // If the task cannot be queued, its selection is cleared so that no stale targets stay
            // behind.
            task.ClearSelectedObjects();
            return false;
        }

        // With nothing to erase, the task is taken off the queue so an earlier selection does not
        // run.
        if (task != null) TasksToExecute.Remove(task);
        return false;
    }
}
