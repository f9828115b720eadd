/*
 * Holds one shared task for files and folders the user picks; it has no predefined objects and
 * collects paths at run time into UserSelectedFileSystemObjects. Instance and Create each build it
 * once and register it in BaseTask.AllTasks by guid, and the inProgress flag skips creation while
 * a build is under way. Paths arrive through AddObjectNamesToSelectedObjects. The two-argument
 * form can first expand folders through DirectoryHelper. The override then sizes each path as a
 * file or a directory and keeps only those whose CanBeSafelyDeleted check passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QUALERIO.Function.Helper;
using QUALERIO.Function.Xml;

namespace QUALERIO.Function.Task {
    [Serializable]
    public class DeleteFilesFoldersTask : FunctionCore.BaseTask {

        private static DeleteFilesFoldersTask _instance;
        /// <summary>
        /// True while the instance is being built. While it is set, Instance returns the current
        /// _instance without building, and that value may still be null.
        /// </summary>
        private static bool inProgress;
        public static DeleteFilesFoldersTask Instance {
            get {
                if (_instance == null && !inProgress) {
                    inProgress = true;
                    _instance = new DeleteFilesFoldersTask {
                        Id = guid,
                        Name = Strings.DeleteFilesFoldersTaskName,
                        NameForAnalyser = string.Empty,
                        Description = Strings.DeleteFilesFoldersTaskDescription,
                        ShowWhatToDelete = true
                    };
                    FunctionCore.BaseTask.AllTasks.Add(guid, _instance);
                }
                // The flag is cleared on every read, not only after a creation.
                inProgress = false;

                return _instance;
            }
        }

        /// <summary>
        /// Builds and registers the instance without returning it; it does nothing if the instance
        /// exists or a build is under way.
        /// </summary>
        public static void Create() {
            if (_instance == null && !inProgress) {

                inProgress = true;

                _instance = new DeleteFilesFoldersTask {
                    Id = guid,
                    Name = Strings.DeleteFilesFoldersTaskName,
                    NameForAnalyser = string.Empty,
                    Description = Strings.DeleteFilesFoldersTaskDescription,
                    ShowWhatToDelete = true
                };
                FunctionCore.BaseTask.AllTasks.Add(guid, _instance);

                inProgress = false;
            }

        }

        public static Guid guid = new Guid("{690F2915-263C-4f05-8C1A-9BA28C1B29C8}");

        /// <summary>
        /// When checkReparsePoints is true, the list is rebuilt. Existing files pass through, each
        /// existing directory is replaced by the ObjectPath of every object DirectoryHelper
        /// resolves from it, and paths that are neither are dropped. For example, {"a.txt", "D"},
        /// with D resolving to two objects, yields three paths.
        /// </summary>
        public void AddObjectNamesToSelectedObjects(string[] objectsToAdd, bool checkReparsePoints) {
            if (checkReparsePoints) {
                List<string> newObjectsToAdd = new List<string>();
                foreach (string objectToAdd in objectsToAdd) {
                    if (System.IO.File.Exists(objectToAdd)) {
                        newObjectsToAdd.Add(objectToAdd);
                    } else {
                        if (System.IO.Directory.Exists(objectToAdd)) {

                            try {
                                foreach (FunctionCore.XmlFileSystemObject item in DirectoryHelper.ResolveDirectoryToXmlFileSystemObjects(new DirectoryInfo(objectToAdd))) {
                                    newObjectsToAdd.Add(item.ObjectPath);
                                }
                            } catch (Exception) {
                                newObjectsToAdd.Add(objectToAdd);
                            }

                        }
                    }
                }
                objectsToAdd = newObjectsToAdd.ToArray();
            }
            this.AddObjectNamesToSelectedObjects(objectsToAdd);
        }

        /// <summary>
        /// Any path that is not an existing file is treated as a directory, including paths that do
        /// not exist at all; its size comes from GetDirectorySize.
        /// </summary>
        public override void AddObjectNamesToSelectedObjects(string[] objectsToAdd) {
            foreach (string objectName in objectsToAdd) {
                if (System.IO.File.Exists(objectName)) {
                    FunctionCore.XmlFileSystemObject fsObject = new FunctionCore.XmlFileSystemObject() {
                        ObjectType = FunctionCore.XmlFileSystemObjectType.File,
                        ObjectPath = objectName,
                        Size = new FileInfo(objectName).Length
                    };
                    if (fsObject.CanBeSafelyDeleted().CheckResult) {
                        // Items go into _instance's list, whichever object this method is called
                        // on.
                        _instance.UserSelectedFileSystemObjects.Add(fsObject);
                    }
                } else {
                    FunctionCore.XmlFileSystemObject fsObject = new FunctionCore.XmlFileSystemObject() {
                        ObjectType = FunctionCore.XmlFileSystemObjectType.Directory,
                        ObjectPath = objectName
                    };
                    fsObject.Size = FunctionCore.Helper.GetDirectorySize(objectName, false);
                    if (fsObject.CanBeSafelyDeleted().CheckResult) {
                        _instance.UserSelectedFileSystemObjects.Add(fsObject);
                    }
                }

            }
        }
    }

}
