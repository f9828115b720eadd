/*
 * Holds one shared task for secure moves, built on demand and registered in BaseTask.AllTasks,
 * whose selected objects are raw paths wrapped as file or directory entries. It sets
 * DoNotResolveTargetObjects and, unlike the other task singletons here, never calls
 * UpdateEnabledState when built.
 */
using System;
using System.Drawing;
using QUALERIO.Function.Task;
using FunctionCore;
using System.IO;
using System.Xml.Serialization;

namespace QUALERIO.Function.Task
{
    [Serializable]
    public class SecureMoveTask : BaseTask
    {
        #region Member Declarations

        static SecureMoveTask _instance;
        public static Guid guid = new Guid("{32CFE6E4-22BA-426d-B9BE-DD7C6E33559D}");
        static bool inProgress = false;

        #endregion
        
        #region  Instance Property
        public static SecureMoveTask Instance
        {
            
                get
                {
                    if ((_instance == null) && (!inProgress))
                    {
                        inProgress = true;

                        // Name and Description both take Strings.SecureMoveTask.
                        _instance = new SecureMoveTask() { Id = SecureMoveTask.guid, Name = Strings.SecureMoveTask, NameForAnalyser = string.Empty, Description = Strings.SecureMoveTask, ShowWhatToDelete = true, DoNotResolveTargetObjects = true };
                        
                        BaseTask.AllTasks.Add(guid, _instance);
                       
                    }
                    inProgress = false;
                    return _instance;
                }
            }
        public static void Create()
        {
            if ((_instance == null) && (!inProgress))
            {
                inProgress = true;

                _instance = new SecureMoveTask() { Id = SecureMoveTask.guid, Name = Strings.SecureMoveTask, NameForAnalyser = string.Empty, Description = Strings.SecureMoveTask, ShowWhatToDelete = true, DoNotResolveTargetObjects = true };

                BaseTask.AllTasks.Add(guid, _instance);
                inProgress = false;

            }
        }
        #endregion



        public override void AddObjectNamesToSelectedObjects(string[] objectsToAdd)
        {
            // Paths are added as given, with no lookup against drives, and repeats are not
            // filtered.
            foreach (string pathToAdd in objectsToAdd)
            {

                // A path counts as a file only if File.Exists finds it. Anything else, including a
                // path that does not exist, becomes a Directory entry, and Size is left at 0.
                XmlFileSystemObject xFso = new XmlFileSystemObject() { ObjectType = (File.Exists(pathToAdd)) ? XmlFileSystemObjectType.File : XmlFileSystemObjectType.Directory, ObjectPath = pathToAdd, Size = 0 };
                _instance.UserSelectedFileSystemObjects.Add(xFso);

            }
        }

    }
}
