/*
 * Builds the single task for temporary internet files, takes its child tasks from
 * XmlPrograms.ToTaskList(), registers it in AllTasks under a fixed Guid and enables it only when
 * SharedConfig.IsBlueCon is false. The Instance getter and Create build the same object, and
 * Create also sets every child task's Parent to the instance. Both set the static inProgress flag
 * around construction, so a getter reached again during setup does not build a second object.
 */
using System;
using MelsaRa.SafeErase.Bases;
using MelsaRa.SafeErase.FunctionNano.Config;
using MelsaRa.SafeErase.FunctionNano.Configuration;

namespace MelsaRa.SafeErase.FunctionNano
{
    /// <summary>
    /// Task zur Verwaltung der zu löschenden temporären Internet-Dateien
    /// </summary>
    [Serializable]
    public class DeleteInternetFilesTask : BaseTask
    {
        #region Fields
        private static DeleteInternetFilesTask _instance;
        public static Guid guid = new Guid("{FF2DC595-D931-4ed0-B2D7-EDC736584816}");
        /// <summary>
        /// Set while the getter or Create is building the instance. While it is true and _instance
        /// is still null, the getter returns null instead of starting a second construction.
        /// </summary>
        static bool inProgress;
        #endregion
        #region Properties
        /// <summary>
        /// Gibt eine einzige Instanz der Klasse zurück
        /// </summary>
        public static DeleteInternetFilesTask Instance
        {
            get
            {
                if (_instance == null && !inProgress)
                {
                    inProgress = true;
                    _instance = new DeleteInternetFilesTask
                    {
                        Id = guid,
                        Name = Resources.Properties.Strings.DeleteTempInternetFilesTaskName,
                        NameForAnalyser = String.Empty,
                        Description = Resources.Properties.Strings.DeleteTempInternetFilesTaskDescription,
                        ChildTasks = XmlPrograms.ToTaskList(),
                        IsNotAvailibleInBlueCon = true,
                    };

                    // UpdateEnabledState reads Instance, and _instance is already assigned here,
                    // so that nested call returns this object. Enabled is therefore set before the
                    // task is registered.
                    _instance.UpdateEnabledState();
                    AllTasks.Add(guid, _instance);
                }

                // Runs on every exit from the getter, including a nested call made while
                // construction is still under way.
                inProgress = false;
                return _instance;
            }
        }
        #endregion

        public static void Create()
        {
            if (_instance == null && !inProgress)
            {
                inProgress = true;
                _instance = new DeleteInternetFilesTask
                {
                    Id = guid,
                    Name = Resources.Properties.Strings.DeleteTempInternetFilesTaskName,
                    NameForAnalyser = String.Empty,
                    Description = Resources.Properties.Strings.DeleteTempInternetFilesTaskDescription,
                    ChildTasks = XmlPrograms.ToTaskList(),
                    IsNotAvailibleInBlueCon = true,
                };

                _instance.UpdateEnabledState();
                AllTasks.Add(guid, _instance);
                inProgress = false;
            }

            // Goes through the getter, so the children get their Parent set on every Create call,
            // even when the instance already existed.
            if (Instance != null)
                foreach (var childTask in Instance.ChildTasks)
                    childTask.Parent = Instance;
        }

        #region Methods

        /// <summary>
        /// Writes the flag on the shared object returned by Instance rather than on this.
        /// </summary>
        public override void UpdateEnabledState()
        {
            if (Instance != null)
                Instance.Enabled = !SharedConfig.IsBlueCon;
        }

        #endregion Methods
    }
}
