/*
 * Builds the single free-space wiping task, registers it in BaseTask.AllTasks and fills the static
 * Parameter block from the user settings of that moment. Instance and Create run the same setup.
 * The inProgress flag makes a call that arrives during setup return or skip rather than build a
 * second object. The task is enabled only for an administrator, when policy allows free-space
 * wiping and outside the trial. Object names are matched to partitions by their first letter and
 * added to the singleton's selected targets.
 */
using System;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Tasks
{
    public class FreeSpaceWipingTask : BaseTask
    {
        private static bool inProgress = false;
        private static FreeSpaceWipingTask _instance = null;
        public static readonly Guid TaskGuid = new("{959A0CAC-269A-4572-B771-0765192FCA35}");

        public static FreeSpaceWipingTask Instance
        {
            get
            {
                // A nested call made during setup sees inProgress and returns the current
                // _instance, which stays null until the assignment below completes.
                if (_instance == null && !inProgress)
                {
                    inProgress = true;

                    _instance = new FreeSpaceWipingTask
                    {
                        Id = TaskGuid,
                        Name = Strings.FreeSpaceWipingTaskName,
                        NameForAnalyser = string.Empty,
                        Description = Strings.FreeSpaceWipingTaskDescription,
                        ShowWhatToDelete = true,
                        IsNotAvailibleInTrialPhase = true
                    };
                    // _instance is already assigned here, so the Instance lookup inside
                    // UpdateEnabledState returns it and does not start setup again.
                    _instance.UpdateEnabledState();

                    Parameter.EraseClusterTips = SharedConfig.UserSettings.EraseClusterTips;
                    // Free-space erasing is turned off for a non-administrator even when the
                    // setting is on.
                    Parameter.EraseFreeSpace = SharedConfig.UserSettings.EraseFreeSpace && CommonUtilities.UserIsAdministrator;
                    Parameter.EraseMFTRecords = SharedConfig.UserSettings.EraseMFT;
                    Parameter.AdvancedWiping = SharedConfig.UserSettings.AdvancedFreeSpaceWiping;

                    AllTasks.Add(TaskGuid, _instance);

                    inProgress = false;
                }

                return _instance;
            }
        }

        /// <summary>
        /// Runs the same setup as the Instance getter for callers that only need the task created
        /// and registered. It does nothing if the task exists or setup is running.
        /// </summary>
        public static void Create()
        {
            if (_instance != null || inProgress) return;

            inProgress = true;

            _instance = new FreeSpaceWipingTask
            {
                Id = TaskGuid,
                Name = Strings.FreeSpaceWipingTaskName,
                NameForAnalyser = string.Empty,
                Description = Strings.FreeSpaceWipingTaskDescription,
                ShowWhatToDelete = true,
                IsNotAvailibleInTrialPhase = true
            };
            _instance.UpdateEnabledState();

            Parameter.EraseClusterTips = SharedConfig.UserSettings.EraseClusterTips;
            Parameter.EraseFreeSpace = SharedConfig.UserSettings.EraseFreeSpace && CommonUtilities.UserIsAdministrator;
            Parameter.EraseMFTRecords = SharedConfig.UserSettings.EraseMFT;
            Parameter.AdvancedWiping = SharedConfig.UserSettings.AdvancedFreeSpaceWiping;

            AllTasks.Add(TaskGuid, _instance);

            inProgress = false;
        }

        /// <summary>
        /// Always updates the singleton through Instance, whichever object it is called on, and
        /// creates the singleton first if it does not exist yet.
        /// </summary>
        public override void UpdateEnabledState()
        {
            if (Instance != null)
            {
                Instance.Enabled = (
                    CommonUtilities.UserIsAdministrator &&
                    SharedConfig.GlobalSettings.Policy_AllowFreeSpaceWiping &&
                    !SharedConfig.IsTrial
                );
            }
        }

        #region Conversion for commandLine

        /// <summary>
        /// Shared by all callers and overwritten each time the singleton is set up. It is a struct,
        /// so copies taken earlier keep the old values.
        /// </summary>
        public static FreeSpaceWipingParameter Parameter;

        public struct FreeSpaceWipingParameter
        {
            public bool EraseClusterTips;
            public bool EraseFreeSpace;
            public bool EraseMFTRecords;
            public bool AdvancedWiping;
        }

        #endregion

        /// <summary>
        /// Each non-empty name is compared with each partition's volume letter by its first
        /// character only, ignoring case, so "d:\data" selects partition D. Drives that are not
        /// partitions, and partitions without a letter, are skipped. A name repeated in the input
        /// adds the same partition again. Targets go to the singleton's list, not necessarily to
        /// this object's.
        /// </summary>
        public override void AddObjectNamesToSelectedObjects(string[] objectsToAdd)
        {
            var drives = ManagedMethods.GetDrivesAndRegions(false, false, false, false);

            foreach (var item in objectsToAdd)
                foreach (var drive in drives)
                    if (string.IsNullOrEmpty(item))
                        continue;
                    else if (drive is PartitionTarget partitionErase)
                    {
                        if (string.IsNullOrEmpty(partitionErase.VolumeLetter) ||
                            partitionErase.VolumeLetter.Length < 1)
                        {
                            continue;
                        }

                        Internals.Log?.Debug($"Comparing {item[0]} with {partitionErase.VolumeLetter[0]}");
                        if(!partitionErase.VolumeLetter[0]
                                          .ToString()
                                          .Equals(item[0]
                                                  .ToString(), 
                                                  System.StringComparison.CurrentCultureIgnoreCase))
                        {
                            continue;
                        }
                        Internals.Log?.Debug($"Added {partitionErase.VolumeLetter}");
                        _instance?.UserSelectedEraseTargets?.Add(drive);

                    }

        }
    }
}
