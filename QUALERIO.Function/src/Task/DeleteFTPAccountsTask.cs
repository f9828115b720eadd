/*
 * Lazily creates one shared task whose only predefined object is the registry key
 * HKEY_CURRENT_USER\Software\Microsoft\FTP\. It is registered in BaseTask.AllTasks under guid.
 * Unlike the file-based tasks, this object is added without a size and outside any try block.
 */
using System;
using System.Reflection;

using QUALERIO.Function.Xml;

namespace QUALERIO.Function.Task {
    [Serializable]
    public class DeleteFTPAccountsTask : FunctionCore.BaseTask {

        private static DeleteFTPAccountsTask _instance;

        public static DeleteFTPAccountsTask Instance {
            get {
                if (_instance == null) {
                    // Takes the caller's assembly name; only callers whose name contains
                    // "alnotia" attach this task under DeleteWindowsAndAppFilesTask.
                    string asmName = Assembly.GetCallingAssembly().FullName;

                    _instance = new DeleteFTPAccountsTask {
                        Id = guid,
                        Name = Strings.DeleteFTPAccountsTaskName,
                        NameForAnalyser = Strings.DeleteFTPAccountsTaskNameForAnalyser,
                        Description = Strings.DeleteFTPAccountsTaskName,
                        Parent =
                            asmName.Contains("alnotia") ? DeleteWindowsAndAppFilesTask.Instance : null
                    };

                    // Registry objects carry no size, so the three-argument constructor is used
                    // and nothing is measured.
                    _instance.PredefinedFileSystemObjects.Add(new FunctionCore.XmlFileSystemObject(

                        @"HKEY_CURRENT_USER\Software\Microsoft\FTP\", FunctionCore.XmlFileSystemObjectType.Registry, true));
                    FunctionCore.BaseTask.AllTasks.Add(guid, _instance);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Key for both the task Id and its AllTasks entry.
        /// </summary>
        public static Guid guid = new Guid("{B2B12E19-6D2B-4c65-B446-6B9F42AA42A8}");
    }

}
