using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The four clean-task groups a planned run covers, with free space folded down to its drive
/// LETTERS — the form the run history records.
/// </summary>
public sealed record CleanupAreas(
  bool BrowserData,
  bool WindowsData,
  bool RecycleBin,
  IReadOnlyList<string> FreeSpaceDrives)
{
  /// <summary>
  /// Shared empty instance; IsEmpty is true for it.
  /// </summary>
  public static CleanupAreas None { get; } = new(false, false, false, Array.Empty<string>());

  public bool IsEmpty => !BrowserData && !WindowsData && !RecycleBin && FreeSpaceDrives.Count == 0;

  public static CleanupAreas Of(IEnumerable<BaseTask> tasks)
  {
    bool browserData = false, windows = false, recycleBin = false;
    var drives = new List<string>();

    foreach (BaseTask task in tasks)
    {
      // A group task marks its own group, and continue skips the parent check below.
      switch (task)
      {
        case DeleteRecyclerTask:
          recycleBin = true;
          continue;
        case DeleteInternetFilesTask:
          browserData = true;
          continue;
        case DeleteWindowsAndAppFilesTask:
          windows = true;
          continue;
        case FreeSpaceWipingTask:
          // A null target list counts as empty. Drive names are kept once each, compared
          // case-insensitively, in first-seen order; empty names are dropped.
          foreach (EraseTarget target in task.UserSelectedEraseTargets ?? new System.Collections.ObjectModel.Collection<EraseTarget>())
          {
            string letter = DriveName(target);
            if (letter.Length > 0 && !drives.Contains(letter, StringComparer.OrdinalIgnoreCase))
              drives.Add(letter);
          }
          continue;
      }
      // Any other task counts towards the group of its parent task.
      browserData |= task.Parent is DeleteInternetFilesTask;
      windows |= task.Parent is DeleteWindowsAndAppFilesTask;
    }
    return new CleanupAreas(browserData, windows, recycleBin, drives);
  }

  /// <summary>
  /// A plan built for another account: the per-user tasks describe THIS account's files, so those
  /// are left out.
  /// </summary>
  public static CleanupAreas Of(IEnumerable<BaseTask> tasks, bool otherUser)
    => Of(otherUser ? tasks.Where(task => !SessionUser.IsPerUserTask(task)) : tasks);

  /// <summary>
  /// The partition's volume letter when it has one, otherwise the display name, otherwise empty.
  /// </summary>
  public static string DriveName(EraseTarget target)
    => target is PartitionTarget { VolumeLetter.Length: > 0 } partition
      ? partition.VolumeLetter
      : target.DisplayName ?? string.Empty;
}
