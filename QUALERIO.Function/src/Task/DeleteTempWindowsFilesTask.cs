/*
 * Lazily builds one shared task that lists the TEMP folders from the user and the machine
 * environment scopes as directory objects with their sizes. It then registers the task in
 * BaseTask.AllTasks by guid. The parent is DeleteWindowsAndAppFilesTask only for callers whose
 * assembly name contains "alnotia". Enabled is set to the negation of AmIBlueCon.
 */
using System;
using System.IO;

using FunctionCore;
using QUALERIO.Function.Xml;

namespace QUALERIO.Function.Task {
    [Serializable]
    public class DeleteTempWindowsFilesTask : FunctionCore.BaseTask {

        private static DeleteTempWindowsFilesTask _instance;
        private static bool inProgress;

        public static DeleteTempWindowsFilesTask Instance {
            get {
                if (_instance == null && !inProgress) {
                    {
                        inProgress = true;
                        _instance = new DeleteTempWindowsFilesTask {
                            Id = guid,
                            Name = Strings.DeleteTempWindowsFilesTaskName,
                            NameForAnalyser = Strings.DeleteTempWindowsFilesTaskNameForAnalyser,
                            Description = Strings.DeleteTempWindowsFilesTaskDescription,
                            IsNotAvailibleInBlueCon = true
                        };
                        _instance.Parent = System.Reflection.Assembly.GetCallingAssembly().FullName.Contains("alnotia") ? DeleteWindowsAndAppFilesTask.Instance : null;


                        long size = 0;
                        string path = string.Empty;
                        try {
                            // Reads TEMP for the user scope only; when the variable is unset the
                            // result is null, and the check below skips adding anything.
                            path = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.User);
                            if (!string.IsNullOrEmpty(path))
                                _instance.PredefinedFileSystemObjects.Add(new FunctionCore.XmlFileSystemObject(path, FunctionCore.XmlFileSystemObjectType.Directory, true,
                                                                                 size = FunctionCore.Helper.GetDirectorySize(path, false)));
                        } catch {
                        }
                        // The machine scope is tried in its own block, so a failure with the user
                        // folder does not keep this one from being added.
                        try {
                            path = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine);
                            if (!string.IsNullOrEmpty(path))
                                _instance.PredefinedFileSystemObjects.Add(new FunctionCore.XmlFileSystemObject(path, FunctionCore.XmlFileSystemObjectType.Directory, true,
                                                                                 size = FunctionCore.Helper.GetDirectorySize(path, false)));
                        } catch {
                        }
                        FunctionCore.BaseTask.AllTasks.Add(guid, _instance);
                    }
                }
                // Cleared on every read, whether or not a build took place.
                inProgress = false;
                return _instance;
            }
        }

        public static Guid guid = new Guid("{2D10D36F-61EC-4250-B048-D30F404314BC}");

        /// <summary>
        /// Sets Enabled on the shared instance, not necessarily on this.
        /// </summary>
        public override void UpdateEnabledState() {
            Instance.Enabled = !FunctionCore.Helper.AmIBlueCon();
        }
    }

}
