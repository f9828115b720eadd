/*
 * Builds, on first access, one shared cleanup task that lists the Flash Player folders under the
 * user's roaming application data as predefined directory objects with their current sizes. There
 * are two folders, one under Adobe and one under Macromedia. The task is placed under
 * DeleteWindowsAndAppFilesTask and registered in BaseTask.AllTasks under guid, so lookups by Id
 * reach this same object.
 */
using System;

using QUALERIO.Function.Xml;

namespace QUALERIO.Function.Task {
    [Serializable]
    public class DeleteAdobeFlashTask : FunctionCore.BaseTask {

        /// <summary>
        /// Stays null until Instance is first read; after that every read returns this object.
        /// </summary>
        private static DeleteAdobeFlashTask _instance;

        public static DeleteAdobeFlashTask Instance {
            get {
                if (_instance == null) {

                    _instance = new DeleteAdobeFlashTask {
                        Id = guid,
                        Name = Strings.DeleteFlashTempFilesTaskName,
                        NameForAnalyser = Strings.DeleteFlashTempFilesTaskNameForAnalyser,
                        Description = Strings.DeleteFlashTempFilesTaskDescription
                    };
                    // Reading DeleteWindowsAndAppFilesTask.Instance here may first build and
                    // register that parent task.
                    _instance.Parent = DeleteWindowsAndAppFilesTask.Instance;
                    long size = 0;
                    // Both folders share one try block. If sizing the Adobe folder throws, the
                    // Macromedia folder is not added either, and the task is still registered with
                    // whatever was added before the failure.
                    try {
                        _instance.PredefinedFileSystemObjects.Add(
                            new FunctionCore.XmlFileSystemObject(
                                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Adobe" + "\\Flash Player"), FunctionCore.XmlFileSystemObjectType.Directory, true,
                                size = FunctionCore.Helper.GetDirectorySize(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Adobe" + "\\Flash Player"), false))
                            );
                        _instance.PredefinedFileSystemObjects.Add(
                            new FunctionCore.XmlFileSystemObject(
                                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Macromedia" + "\\Flash Player"), FunctionCore.XmlFileSystemObjectType.Directory, true,
                                size = FunctionCore.Helper.GetDirectorySize(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Macromedia" + "\\Flash Player"), false))
                            );
                    } catch {
                    }

                    // Registration happens once, inside the null check, after the predefined
                    // objects are filled in.
                    FunctionCore.BaseTask.AllTasks.Add(guid, _instance);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Key under which the task is stored in AllTasks and also assigned as its Id.
        /// </summary>
        public static Guid guid = new Guid("{422D4FFE-172D-4b66-839C-6665917E2F5B}");
    }

}
