/*
 * Builds one shared parent task that groups eight Windows and application cleanup tasks as
 * children and registers it in BaseTask.AllTasks under a fixed Guid. The Instance getter and
 * Create run the same steps on first use: set the display fields, compute Enabled, fetch each
 * child through its own Instance property, then register the parent. The static inProgress flag
 * stops a call that re-enters during construction from starting a second build.
 */
using System;
using QUALERIO.Function.Task;
using FunctionCore;
using System.Xml.Serialization;

namespace QUALERIO.Function.Task
{
    [Serializable]
    public class DeleteWindowsAndAppFilesTask : BaseTask
    {
        #region Member Declarations
        static DeleteWindowsAndAppFilesTask _instance;
        /// <summary>
        /// Key under which the single instance is stored in BaseTask.AllTasks; it is also copied
        /// into Id.
        /// </summary>
        public static Guid guid = new Guid("{874DE696-A5EE-45bd-8538-70C9D2DA3520}");
        static bool inProgress = false;
        #endregion

        #region  Instance Property
        public static DeleteWindowsAndAppFilesTask Instance
        {
            get
            {
                // Builds only when no instance exists and no build is under way. Otherwise it
                // returns the field as it stands, which is still null if a re-entrant call arrives
                // before the assignment below.
                if ((_instance == null) && (!inProgress))
                {
                    inProgress = true;

                    _instance = new DeleteWindowsAndAppFilesTask() {
                        Name = Strings.DeleteWindowsAndAppFilesTaskName,
                        NameForAnalyser = string.Empty,
                        Description = Strings.DeleteWindowsAndAppFilesTaskDescription,
                        Id = DeleteWindowsAndAppFilesTask.guid,
                        IsNotAvailibleInBlueCon = true };
                    // _instance is assigned before this call because UpdateEnabledState writes
                    // through Instance, which must find the stored object instead of building
                    // another.
                    _instance.UpdateEnabledState();


                    // Each child's Instance property creates and registers that child on first
                    // access, so the children enter AllTasks before the parent and are added to
                    // ChildTasks in this order.
                    _instance.ChildTasks.Add(DeleteTempWindowsFilesTask.Instance);
                    _instance.ChildTasks.Add(DeleteLastOpenedFilesTask.Instance);
                    _instance.ChildTasks.Add(DeletePicturePreviewCacheTask.Instance);
                    _instance.ChildTasks.Add(DeleteRecyclerTask.Instance);
                    _instance.ChildTasks.Add(DeleteAdobeFlashTask.Instance);
                    _instance.ChildTasks.Add(DeleteDumpsTask.Instance);
                    _instance.ChildTasks.Add(DeleteCheckDiskFilesTask.Instance);
                    _instance.ChildTasks.Add(DeleteFTPAccountsTask.Instance);

                    BaseTask.AllTasks.Add(guid, _instance);


                }
                inProgress = false;
                return _instance;

            }
        }

        /// <summary>
        /// Same construction as the Instance getter without returning the object; it does nothing
        /// once an instance exists.
        /// </summary>
        public static void Create()
        {
            if ((_instance == null) && (!inProgress))
            {
                inProgress = true;

                _instance = new DeleteWindowsAndAppFilesTask() {
                    Name = Strings.DeleteWindowsAndAppFilesTaskName,
                    NameForAnalyser = string.Empty,
                    Description = Strings.DeleteWindowsAndAppFilesTaskDescription,
                    Id = DeleteWindowsAndAppFilesTask.guid,
                    IsNotAvailibleInBlueCon = true };
                _instance.UpdateEnabledState();


                _instance.ChildTasks.Add(DeleteTempWindowsFilesTask.Instance);
                _instance.ChildTasks.Add(DeleteLastOpenedFilesTask.Instance);
                _instance.ChildTasks.Add(DeletePicturePreviewCacheTask.Instance);
                _instance.ChildTasks.Add(DeleteRecyclerTask.Instance);
                _instance.ChildTasks.Add(DeleteAdobeFlashTask.Instance);
                _instance.ChildTasks.Add(DeleteDumpsTask.Instance);
                _instance.ChildTasks.Add(DeleteCheckDiskFilesTask.Instance);
                _instance.ChildTasks.Add(DeleteFTPAccountsTask.Instance);

                BaseTask.AllTasks.Add(guid, _instance);

                inProgress = false;

            }

        }
        #endregion

        public override void UpdateEnabledState()
        {
            // Enabled is true only when Helper.AmIBlueCon() returns false, which matches the
            // IsNotAvailibleInBlueCon flag set at construction.
            DeleteWindowsAndAppFilesTask.Instance.Enabled = (!Helper.AmIBlueCon());
        }
    }
}
