/*
 * Provides one shared task for the recycle bin, created by Instance or Create and registered in
 * BaseTask.AllTasks by guid. It has no predefined objects. CanBeSecurelyDeleted asks
 * ManagedMethods.ListTrashFiles for the current trash files and judges the whole bin by the first
 * one. Enabled is set to the negation of AmIBlueCon.
 */
using System;
using System.IO;
using FunctionCore;
using QUALERIO.Function.Xml;

namespace QUALERIO.Function.Task {
    [Serializable]
    public class DeleteRecyclerTask : FunctionCore.BaseTask {

        /// <summary>
        /// An empty bin yields true. Otherwise only trashFiles[0] is checked, through a temporary
        /// file object's CanBeSafelyDeleted, with size 0 if its length cannot be read. For example,
        /// a bin holding three files gets the result for the first file alone.
        /// </summary>
        public override FunctionCore.XmlFileSystemObject.SecureDeletionCheckResult CanBeSecurelyDeleted {
            get {
                string[] trashFiles = ManagedMethods.ListTrashFiles(true);
                if (trashFiles.Length == 0)
                    return new FunctionCore.XmlFileSystemObject.SecureDeletionCheckResult {
                        CheckResult = true,
                    };

                long size = 0;
                try {
                    size = new System.IO.FileInfo(trashFiles[0]).Length;
                } catch {
                }

                return new FunctionCore.XmlFileSystemObject(trashFiles[0], FunctionCore.XmlFileSystemObjectType.File, size).CanBeSafelyDeleted();
            }
        }

        private static DeleteRecyclerTask _instance;

        public static DeleteRecyclerTask Instance {
            get {
                if (_instance == null) {

                    _instance = new DeleteRecyclerTask {
                        Id = guid,
                        Name = Strings.DeleteRecyclerTaskName,
                        NameForAnalyser = Strings.DeleteRecyclerTaskNameForAnalyser,
                        Description = Strings.DeleteRecyclerTaskDescription,
                        IsNotAvailibleInBlueCon = true
                    };

                    FunctionCore.BaseTask.AllTasks.Add(guid, _instance);
                    // Here the parent is set after registration; Create does not set Parent at
                    // all.
                    _instance.Parent = System.Reflection.Assembly.GetCallingAssembly().FullName.Contains("alnotia") ? DeleteWindowsAndAppFilesTask.Instance : null;
                }
                return _instance;
            }
        }

        /// <summary>
        /// Builds and registers the instance if it does not exist yet, leaving Parent unset.
        /// </summary>
        public static void Create() {
            if (_instance == null) {
                _instance = new DeleteRecyclerTask {
                    Id = guid,
                    Name = Strings.DeleteRecyclerTaskName,
                    NameForAnalyser = Strings.DeleteRecyclerTaskNameForAnalyser,
                    Description = Strings.DeleteRecyclerTaskDescription,
                    IsNotAvailibleInBlueCon = true
                };
                FunctionCore.BaseTask.AllTasks.Add(guid, _instance);

            }
        }

        public static Guid guid = new Guid("{6722EFC0-C4E8-431d-849C-B129B3C96DBC}");

        public override void UpdateEnabledState() {
            Instance.Enabled = !FunctionCore.Helper.AmIBlueCon();
        }
    }

}
