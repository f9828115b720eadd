/*
 * Builds the single free-space wiping task and, when it is built, fills the static Parameter
 * struct from the user's settings. The task is enabled only for an administrator, when the global
 * policy allows free-space wiping and outside a trial. Parameter.EraseFreeSpace additionally
 * requires administrator rights on its own. AddObjectNamesToSelectedObjects compares each
 * requested name with every drive from ManagedMethods.GetDrivesAndRegions by first letter, logs
 * each comparison and selects every match. The getter and Create run the same steps under the
 * _instance and inProgress guard.
 */
using System;
using MelsaRa.SafeErase.Bases;
using MelsaRa.SafeErase.FunctionNano.Config;
using MelsaRa.SafeErase.FunctionNano.Configuration;

namespace MelsaRa.SafeErase.FunctionNano
{
    /// <summary>
    /// Task zur Verwaltung der zu löschenden Freispeicherbereiche
    /// </summary>
    public class FreeSpaceWipingTask : BaseTask
    {
        #region Fields
        static bool inProgress;
        private static FreeSpaceWipingTask _instance;

        /// <summary>
        /// GUID der Klasse
        /// </summary>
        public static Guid guid = new Guid("{959A0CAC-269A-4572-B771-0765192FCA35}");

        /// <summary>
        /// These are the three options for the wiping run. Because this is a struct, Parameter
        /// holds its own copy of the values.
        /// </summary>
        public struct FreeSpaceWipingParameter { public bool EraseClusterTips; public bool EraseFreeSpace; public bool EraseMFTRecords; }
        /// <summary>
        /// Assigned in this class only when the instance is built by the getter or by Create. Later
        /// changes to SharedConfig.UserSettings do not reach it through this class.
        /// </summary>
        public static FreeSpaceWipingParameter Parameter;
        #endregion


        #region Properties

        /// <summary>
        /// Gibt eine einzelne Instanz der Klasse zurück
        /// </summary>
        public static FreeSpaceWipingTask Instance
        {
            get
            {
                if (_instance == null && !inProgress)
                {
                    inProgress = true;
                    _instance = new FreeSpaceWipingTask
                    {
                        Id = guid,
                        Name = Resources.Properties.Strings.FreeSpaceWipingTaskName,
                        NameForAnalyser = String.Empty,
                        Description = Resources.Properties.Strings.FreeSpaceWipingTaskDescription,
                        ShowWhatToDelete = true,
                        IsNotAvailibleInTrialPhase = true
                    };

                    _instance.UpdateEnabledState();
                    Parameter.EraseClusterTips = SharedConfig.UserSettings.EraseClusterTips;
                    // Free-space erasing stays off for a non-administrator even when the user
                    // setting asks for it: a setting of true without admin rights gives false.
                    // Cluster tips and MFT records copy their settings unchanged.
                    Parameter.EraseFreeSpace = SharedConfig.UserSettings.EraseFreeSpace && Helper.UserIsAdministrator;
                    Parameter.EraseMFTRecords = SharedConfig.UserSettings.EraseMFT;

                    AllTasks.Add(guid, _instance);
                }

                inProgress = false;
                return _instance;
            }
        }
        #endregion

        public static void Create()
        {
            if (_instance != null || inProgress) return;
            inProgress = true;
            _instance = new FreeSpaceWipingTask
            {
                Id = guid,
                Name = Resources.Properties.Strings.FreeSpaceWipingTaskName,
                NameForAnalyser = String.Empty,
                Description = Resources.Properties.Strings.FreeSpaceWipingTaskDescription,
                ShowWhatToDelete = true,
                IsNotAvailibleInTrialPhase = true
            };

            _instance.UpdateEnabledState();
            Parameter.EraseClusterTips = SharedConfig.UserSettings.EraseClusterTips;
            Parameter.EraseFreeSpace = SharedConfig.UserSettings.EraseFreeSpace && Helper.UserIsAdministrator;
            Parameter.EraseMFTRecords = SharedConfig.UserSettings.EraseMFT;

            AllTasks.Add(guid, _instance);
            inProgress = false;
        }
        #region Methods

        public override void UpdateEnabledState()
        {
            // All three conditions must hold, so a trial installation stays disabled even for an
            // administrator whose policy permits wiping.
            if(Instance != null)
                Instance.Enabled = Helper.UserIsAdministrator && Settings.GlobalSettings.Policy_AllowFreeSpaceWiping && !SharedConfig.IsTrial;
        }

        public override void AddObjectNamesToSelectedObjects(string[] objectsToAdd)
        {
            // The drive list is fetched once and reused for every requested name.
            var all = ManagedMethods.GetDrivesAndRegions(false, false, false, false);

            foreach (var item in objectsToAdd)
            {
                foreach (var obj in all)
                {
                    // Empty request names and drives without a mnemonic name are skipped before
                    // their first character is indexed.
                    if (!string.IsNullOrEmpty(item) && !string.IsNullOrEmpty(obj.ObjectMnemonicName) && obj.ObjectMnemonicName.Length >= 1)
                    {
                        ServiceInterface.WriteToLog($"Comparing {item[0]} with {obj.ObjectMnemonicName[0]}");
                        // Matches the first letter without regard to case. The inner loop does not
                        // stop at a match, so every drive entry whose name starts with that letter
                        // is added, and a letter given twice is matched again.
                        if (obj.ObjectMnemonicName[0].ToString().ToUpper() == item[0].ToString().ToUpper())
                        {
                            ServiceInterface.WriteToLog("Added " + obj.ObjectMnemonicName);
                            // Nothing is added if the instance has not been built yet.
                            _instance?.UserSelectedFileSystemObjects?.Add(obj);
                        }
                    }
                }
            }
        }
        #endregion
    }
}
