/*
 * Lazily builds one shared task that lists the user's Recent folder as a single directory object
 * with its size, then registers it in BaseTask.AllTasks by guid. The folder is found through
 * Environment.SpecialFolder.Recent. Its parent is DeleteWindowsAndAppFilesTask only for callers
 * whose assembly name contains "alnotia".
 */
using System;

using QUALERIO.Function.Xml;

namespace QUALERIO.Function.Task {
    [Serializable]
    public class DeleteLastOpenedFilesTask : FunctionCore.BaseTask {
        private static DeleteLastOpenedFilesTask _instance;

        public static DeleteLastOpenedFilesTask Instance {
            get {
                if (_instance == null) {
                    _instance = new DeleteLastOpenedFilesTask {
                        Id = guid,
                        Name = Strings.DeleteLastOpenedFilesTaskName,
                        NameForAnalyser = Strings.DeleteLastOpenedFilesTaskNameForAnalyser,
                        Description = Strings.DeleteLastOpenedFilesTaskDescription
                    };
                    _instance.Parent = System.Reflection.Assembly.GetCallingAssembly().FullName.Contains("alnotia")
                            ? DeleteWindowsAndAppFilesTask.Instance
                            : null;

                    long size = 0;
                    // If sizing the folder throws, the folder is not added and the task is
                    // registered with no predefined objects.
                    try {
                        _instance.PredefinedFileSystemObjects.Add(
                            new FunctionCore.XmlFileSystemObject(
                                Environment.GetFolderPath(Environment.SpecialFolder.Recent), FunctionCore.XmlFileSystemObjectType.Directory, true,
                                size = FunctionCore.Helper.GetDirectorySize(Environment.GetFolderPath(Environment.SpecialFolder.Recent), false))
                            );
                    } catch {
                    }

                    FunctionCore.BaseTask.AllTasks.Add(guid, _instance);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Key for both the task Id and its AllTasks entry.
        /// </summary>
        public static Guid guid = new Guid("{F7E6964F-4030-4eec-A251-5B30C4413F15}");
    }

}
