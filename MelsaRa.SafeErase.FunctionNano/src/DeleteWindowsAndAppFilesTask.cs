/*
 * Builds the parent task that collects up to eight Windows and application cleanup tasks as its
 * children, registers it in AllTasks and enables it only when SharedConfig.IsBlueCon is false. The
 * child getters shown in these files set their Parent to this class's Instance. That re-enters
 * this getter while _instance is already assigned, so they receive the object under construction.
 * The getter and Create run the same steps, and the order of the Add calls is the order of
 * ChildTasks.
 */
using System;

using MelsaRa.SafeErase.Bases;
using MelsaRa.SafeErase.FunctionNano.Config;
using MelsaRa.SafeErase.FunctionNano.Configuration;

namespace MelsaRa.SafeErase.FunctionNano
{
    /// <summary>
    /// Task zur Verwaltung der zu löschenden Dateien
    /// </summary>
    [Serializable]
    public class DeleteWindowsAndAppFilesTask : BaseTask
    {
        #region Fields
        private static DeleteWindowsAndAppFilesTask _instance;

        /// <summary>
        /// True only while the getter or Create is building the object. It is cleared again at the
        /// end of every getter call, including the nested calls made from child tasks.
        /// </summary>
        static bool inProgress;
        public static Guid guid = new Guid("{874DE696-A5EE-45bd-8538-70C9D2DA3520}");
        #endregion
        #region Properties

        /// <summary>
        /// Gibt eine einzelne Instanz der Klasse zurück
        /// </summary>
        public static DeleteWindowsAndAppFilesTask Instance
        {
            get
            {
                if (_instance == null && !inProgress)
                {
                    inProgress = true;
                    _instance = new DeleteWindowsAndAppFilesTask
                    {
                        Name = Resources.Properties.Strings.DeleteWindowsAndAppFilesTaskName,
                        NameForAnalyser = String.Empty,
                        Description = Resources.Properties.Strings.DeleteWindowsAndAppFilesTaskDescription,
                        Id = guid,
                        IsNotAvailibleInBlueCon = true
                    };

                    // UpdateEnabledState goes through Instance, which finds _instance assigned and
                    // returns it. Enabled is therefore set on this object before any child is
                    // added.
                    _instance.UpdateEnabledState();

                    // The null check and the Add each call the getter. Once that task exists, both
                    // calls return the same object.
                    if (DeleteTempWindowsFilesTask.Instance != null)
                        _instance.ChildTasks.Add(DeleteTempWindowsFilesTask.Instance);

                    // Each of these getters may re-enter this getter to resolve its Parent. This
                    // works only because _instance was assigned above.
                    _instance.ChildTasks.Add(DeleteLastOpenedFilesTask.Instance);
                    _instance.ChildTasks.Add(DeletePicturePreviewCacheTask.Instance);
                    _instance.ChildTasks.Add(DeleteRecyclerTask.Instance);
                    _instance.ChildTasks.Add(DeleteAdobeFlashTask.Instance);
                    _instance.ChildTasks.Add(DeleteDumpsTask.Instance);
                    _instance.ChildTasks.Add(DeleteCheckDiskFilesTask.Instance);
                    _instance.ChildTasks.Add(DeleteFTPAccountsTask.Instance);
                    // The task is registered only after all children have been attached.
                    AllTasks.Add(guid, _instance);
                }

                inProgress = false;
                return _instance;
            }
        }
        #endregion
        /// <summary>
        /// Performs the same construction as the getter. It returns at once if the instance exists
        /// or is being built, and leaves inProgress false when it finishes.
        /// </summary>
        public static void Create()
        {
            if (_instance != null || inProgress) return;

            inProgress = true;
            _instance = new DeleteWindowsAndAppFilesTask
            {
                Name = Resources.Properties.Strings.DeleteWindowsAndAppFilesTaskName,
                NameForAnalyser = String.Empty,
                Description = Resources.Properties.Strings.DeleteWindowsAndAppFilesTaskDescription,
                Id = guid,
                IsNotAvailibleInBlueCon = true
            };

            _instance.UpdateEnabledState();

            if (DeleteTempWindowsFilesTask.Instance != null)
                _instance.ChildTasks.Add(DeleteTempWindowsFilesTask.Instance);

            _instance.ChildTasks.Add(DeleteLastOpenedFilesTask.Instance);
            _instance.ChildTasks.Add(DeletePicturePreviewCacheTask.Instance);
            _instance.ChildTasks.Add(DeleteRecyclerTask.Instance);
            _instance.ChildTasks.Add(DeleteAdobeFlashTask.Instance);
            _instance.ChildTasks.Add(DeleteDumpsTask.Instance);
            _instance.ChildTasks.Add(DeleteCheckDiskFilesTask.Instance);
            _instance.ChildTasks.Add(DeleteFTPAccountsTask.Instance);
            AllTasks.Add(guid, _instance);
            inProgress = false;
        }
        #region Methods

        /// <summary>
        /// Enabled is true exactly when SharedConfig.IsBlueCon is false.
        /// </summary>
        public override void UpdateEnabledState()
        {
            if(Instance != null)
                Instance.Enabled = !SharedConfig.IsBlueCon;
        }
        #endregion
    }
}
