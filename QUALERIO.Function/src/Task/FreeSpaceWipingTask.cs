/*
 * Wipes free space on selected partitions through one shared task that is built on demand and
 * registered in BaseTask.AllTasks. Building it also copies three user settings into the static
 * Parameter struct, and free-space erasing is kept only for administrators. Enabled needs
 * administrator rights, the free-space policy and a non-trial registration. Drive letters become
 * selected partitions by matching their first character against the names returned by
 * ManagedMethods.GetDrivesAndRegions.
 */
using FunctionCore;

namespace QUALERIO.Function.Task
{
    using System;
    using System.Collections.Generic;

    public class FreeSpaceWipingTask : BaseTask
    {

        private static bool inProgress = false;
        #region Member Declarations

        private static FreeSpaceWipingTask _instance;
        public static Guid guid = new Guid("{959A0CAC-269A-4572-B771-0765192FCA35}");
        /// <summary>
        /// Filled only when the instance is built. Later changes to Settings.Default do not reach
        /// it unless other code writes the struct.
        /// </summary>
        public static FreeSpaceWipingParameter Parameter;

        #endregion

        #region Fields
        public struct FreeSpaceWipingParameter
        {
            public bool EraseClusterTips;

            public bool EraseFreeSpace;

            public bool EraseMFTRecords;
        }

        #endregion

       
        #region Properties
        public static FreeSpaceWipingTask Instance
        {
            get
            {
                if ((_instance == null) && (!inProgress))
                {
                    inProgress = true;

                    _instance = new FreeSpaceWipingTask() { Id = FreeSpaceWipingTask.guid, Name = Strings.FreeSpaceWipingTaskName, NameForAnalyser = string.Empty, Description = Strings.FreeSpaceWipingTaskDescription, ShowWhatToDelete = true, IsNotAvailibleInTrialPhase = true };
                    // Runs after _instance is assigned, because UpdateEnabledState reads Instance.
                    _instance.UpdateEnabledState();

                    // Parameter is a static field, so its struct members are assigned in place.
                    // EraseFreeSpace is true only when both the setting and administrator rights
                    // hold; for example, a setting of True for a non-administrator gives false.
                    FreeSpaceWipingTask.Parameter.EraseClusterTips = QUALERIO.Function.Properties.Settings.Default.EraseClusterTips;
                    FreeSpaceWipingTask.Parameter.EraseFreeSpace = QUALERIO.Function.Properties.Settings.Default.EraseFreeSpace && FunctionCore.Helper.UserIsAdministrator;
                    FreeSpaceWipingTask.Parameter.EraseMFTRecords = QUALERIO.Function.Properties.Settings.Default.EraseMFT;

                    BaseTask.AllTasks.Add(guid, _instance);
                }
                inProgress = false;

                return _instance;
            }
        }
        public static void Create()
        {
            // Same steps as the Instance getter, including the Parameter snapshot; it does nothing
            // once an instance exists.
            if ((_instance == null) && (!inProgress))
            {
                inProgress = true;

                _instance = new FreeSpaceWipingTask() { Id = FreeSpaceWipingTask.guid, Name = Strings.FreeSpaceWipingTaskName, NameForAnalyser = string.Empty, Description = Strings.FreeSpaceWipingTaskDescription, ShowWhatToDelete = true, IsNotAvailibleInTrialPhase = true };
                _instance.UpdateEnabledState();

                FreeSpaceWipingTask.Parameter.EraseClusterTips = QUALERIO.Function.Properties.Settings.Default.EraseClusterTips;
                FreeSpaceWipingTask.Parameter.EraseFreeSpace = QUALERIO.Function.Properties.Settings.Default.EraseFreeSpace && FunctionCore.Helper.UserIsAdministrator;
                FreeSpaceWipingTask.Parameter.EraseMFTRecords = QUALERIO.Function.Properties.Settings.Default.EraseMFT;

                BaseTask.AllTasks.Add(guid, _instance);

                inProgress = false;
            }
        }

        #endregion

        public override void UpdateEnabledState()
        {
            // All three conditions must hold, so a trial registration disables the task even for
            // an administrator with the policy allowed.
            FreeSpaceWipingTask.Instance.Enabled = (FunctionCore.Helper.UserIsAdministrator && SettingsClass.Policy_AllowFreeSpaceWiping && !FunctionCore.Constants.RegistrationData.pbIsTrial);
        }

        public override void AddObjectNamesToSelectedObjects(string[] objectsToAdd)
        {
            // The partition list is fetched once and reused for every requested name.
            List<XmlFileSystemObject> drivesAndRegion = FunctionCore.ManagedMethods.GetDrivesAndRegions(false, false, false, false);

            foreach (string driveToAdd in objectsToAdd)
            {
                foreach (XmlFileSystemObject itemToAdd in drivesAndRegion)
                {
                    // Empty request strings and entries without a name are skipped before their
                    // first character is indexed.
                    if(!string.IsNullOrEmpty(driveToAdd) && !string.IsNullOrEmpty(itemToAdd.ObjectMnemonicName) && itemToAdd.ObjectMnemonicName.Length >= 1)
                    {
                        FunctionCore.ServiceInterface.WriteToLog(String.Format("Comparing {0} with {1}",driveToAdd[0], itemToAdd.ObjectMnemonicName[0]));
                        // Only first characters are compared, upper-cased. Every matching entry is
                        // added, not just the first, so a letter given twice adds the same entry
                        // twice; for example, {"C:", "c"} adds the C entry two times.
                        if (itemToAdd.ObjectMnemonicName[0].ToString().ToUpper() == driveToAdd[0].ToString().ToUpper())
                        {
                            FunctionCore.ServiceInterface.WriteToLog(String.Format("Added {0}", itemToAdd.ObjectMnemonicName));
                            _instance.UserSelectedFileSystemObjects.Add(itemToAdd);
                        }
                    }
                }
                    
            }
        }

    
    }
}
