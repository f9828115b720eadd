/*
 * Provides the single partition-wipe task, built by the Instance getter or by Create with the same
 * settings, enabled only when the user is an administrator, and registered in AllTasks once.
 * Selected entries are treated as drive letters: each one is matched against the partition targets
 * returned by GetDrivesAndRegions, and the match is added to the singleton's user-selected
 * targets.
 */
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.Function.Tasks;

public class DiskEraseTask : BaseTask
{
    public static readonly Guid TaskGuid = new Guid("{24EE8C9D-2E7C-456f-8933-5777B6CB55CF}");
    private static DiskEraseTask _instance;

    /// <summary>How sensitive the erased data was, as the erasure record states it.</summary>
    public MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification? ErasureClassification { get; set; }


    private static bool inProgress;

    public static DiskEraseTask Instance
    {
        get
        {
            // Handle is used for selection lists
            if (_instance != null || inProgress) return _instance;
            inProgress = true;

            _instance = new DiskEraseTask
            {
                Id = TaskGuid,
                Name = Resources.Properties.Strings.WipePartitionTaskName,
                NameForAnalyser = string.Empty,
                Description = Resources.Properties.Strings.WipePartitionTaskDescription,
                ShowWhatToDelete = true
            };
            // UpdateEnabledState reads Instance, which returns the already assigned _instance
            // while inProgress is still true, so no second build starts.
            _instance.UpdateEnabledState();
            AllTasks.Add(TaskGuid, _instance);
            inProgress = false;

            return _instance;
        }
    }

    /// <summary>
    ///     Creates an instance og this object if none existed before.
    /// </summary>
    public static void Create()
    {
        if (_instance != null || inProgress) return;

        //Handle is used for selection lists
        inProgress = true;

        _instance = new DiskEraseTask
        {
            Id = TaskGuid,
            Name = Resources.Properties.Strings.WipePartitionTaskName,
            NameForAnalyser = string.Empty,
            Description = Resources.Properties.Strings.WipePartitionTaskDescription,
            ShowWhatToDelete = true
        };
        _instance.UpdateEnabledState();
        AllTasks.Add(TaskGuid, _instance);
        inProgress = false;
    }

    public override void UpdateEnabledState()
    {
        if (Instance != null) Instance.Enabled = CommonUtilities.UserIsAdministrator;
    }

    /// <summary>
    /// Matches on the first character only, ignoring case, so d, D: and d:\ all select a partition
    /// whose VolumeLetter starts with D. Null or empty input, or no match, returns null, and the
    /// first matching PartitionTarget wins.
    /// </summary>
    private static EraseTarget GetObjectForEraseViaDriveLetter(string driveLetter)
    {
        if (string.IsNullOrEmpty(driveLetter)) return null;

        var newItems = Utilities.ManagedMethods.GetDrivesAndRegions(false, false, false, false);
        foreach (var item in newItems)
        {
                if (item is PartitionTarget partitionTarget)
                {
                    // Just for safety, skip empty drives
                    if (string.IsNullOrEmpty(partitionTarget.VolumeLetter) || partitionTarget.VolumeLetter.Length < 1)
                    {
                        continue;
                    }

                    if (!partitionTarget.VolumeLetter[0].ToString()
                            .Equals(driveLetter[0].ToString(), StringComparison.CurrentCultureIgnoreCase))
                    {
                        continue;
                    }

                    return item;
                }
        }

        return null;
    }
    
    
    /// <summary>
    /// Entries with no matching partition are dropped silently. The drive list is fetched again for
    /// every entry and there is no duplicate check, so C and C: together add two targets for C.
    /// Targets go to the singleton, not necessarily to the object the call is made on.
    /// </summary>
    public override void AddObjectNamesToSelectedObjects(string[] objectsToAdd)
    {
        foreach (var o in objectsToAdd)
        {
            var eraseTargetToAdd = GetObjectForEraseViaDriveLetter(o);

            if (eraseTargetToAdd != null)
                _instance?.UserSelectedEraseTargets?.Add(eraseTargetToAdd);
        }
    }
    
}
