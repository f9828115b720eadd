/*
 * Builds the single partition-wipe task, which is enabled only for an administrator, and turns
 * drive letters given as strings into drive objects selected for erasure.
 * AddObjectNamesToSelectedObjects passes each name to GetObjectForEraseViaDriveLetter. That method
 * matches the name against the drives from ManagedMethods.GetDrivesAndRegions by first character,
 * ignoring case. The getter and Create build the same object under the _instance and inProgress
 * guard, and UpdateEnabledState re-enters the getter during construction and receives the assigned
 * instance.
 */
using System;
using MelsaRa.SafeErase.Bases;
using MelsaRa.SafeErase.FunctionNano.Config;

namespace MelsaRa.SafeErase.FunctionNano
{
    /// <summary>
    /// Task zur Verwaltung der zu löschenden Dateien
    /// </summary>
    public class DiskEraseTask : BaseTask
    {
        #region Fields
        private static DiskEraseTask _instance;

        /// <summary>
        /// GUID der Klasse
        /// </summary>
        public static Guid guid = new Guid("{24EE8C9D-2E7C-456f-8933-5777B6CB55CF}");
        static bool inProgress;
        #endregion


        #region Properties

        /// <summary>
        /// Gibt eine einzelne Instanz der Klasse zurück
        /// </summary>
        public static DiskEraseTask Instance
        {
            get
            {
                if (_instance == null && !inProgress)
                {
                    inProgress = true;
                    _instance = new DiskEraseTask
                    {
                        Id = guid,
                        Name = Resources.Properties.Strings.WipePartitionTaskName,
                        NameForAnalyser = String.Empty,
                        Description = Resources.Properties.Strings.WipePartitionTaskDescription,
                        ShowWhatToDelete = true,
                    };

                    _instance.UpdateEnabledState();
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
            _instance = new DiskEraseTask
            {
                Id = guid,
                Name = Resources.Properties.Strings.WipePartitionTaskName,
                NameForAnalyser = String.Empty,
                Description = Resources.Properties.Strings.WipePartitionTaskDescription,
                ShowWhatToDelete = true,
            };

            _instance.UpdateEnabledState();
            AllTasks.Add(guid, _instance);
            inProgress = false;
        }

        #region Methods

        public override void UpdateEnabledState()
        {
            // Enabled follows Helper.UserIsAdministrator as it is when this method is called.
            if(Instance != null)
                Instance.Enabled = Helper.UserIsAdministrator;
        }

        /// <summary>
        /// Erzeugt ein XmlFileSystemObject aus dem Partitionsbuchstaben
        /// </summary>
        /// <param name="driveLetter">Der Laufwerksbuchstabe</param>
        /// <returns>Das daraus resultierende Objekt</returns>
        private static XmlFileSystemObject GetObjectForEraseViaDriveLetter(string driveLetter)
        {
            // A null or empty name gives null, so the caller skips it.
            if (string.IsNullOrEmpty(driveLetter))
                return null;

            // The drive list is fetched again for every name passed in.
            foreach (var item in ManagedMethods.GetDrivesAndRegions(false, false, false, false))  
            {
                // Only the first character counts. "d", "D:" and "d:\data" all match an entry
                // whose mnemonic name starts with D, and the first such entry in list order is
                // returned.
                if (!string.IsNullOrEmpty(item.ObjectMnemonicName) && item.ObjectMnemonicName.Length >= 1)
                    if (item.ObjectMnemonicName[0].ToString().ToUpper() == driveLetter[0].ToString().ToUpper())
                        return item;
            }
            return null;
        }

        public override void AddObjectNamesToSelectedObjects(string[] objectsToAdd)
        {
            foreach (var item in objectsToAdd)
            {
                XmlFileSystemObject obj = GetObjectForEraseViaDriveLetter(item);
                // Names that match no drive are dropped without a message. Matches go to the
                // shared _instance, and nothing is added if it has not been built yet.
                if (obj != null) _instance?.UserSelectedFileSystemObjects?.Add(obj);
            }
        }
        #endregion
    }
}
