/*
 * Builds the single secure-move task, which shows what it will delete and is flagged
 * DoNotResolveTargetObjects, and registers it in AllTasks under its Guid.
 * AddObjectNamesToSelectedObjects turns each given path into a selected object without consulting
 * any drive list: an existing file becomes a File object and anything else becomes a Folder
 * object. The getter and Create build the same object under the _instance and inProgress guard.
 */
using System;
using System.IO;
using MelsaRa.SafeErase.Bases;
using MelsaRa.SafeErase.FunctionNano.Config;

namespace MelsaRa.SafeErase.FunctionNano
{
    /// <summary>
    /// Task zur Verwaltung der zu löschenden Dateien
    /// </summary>
    [Serializable]
    public class SecureMoveTask : BaseTask
    {
        #region Fields

        public static Guid guid = new Guid("{32CFE6E4-22BA-426d-B9BE-DD7C6E33559D}");
        static SecureMoveTask _instance;
        static bool inProgress;
        #endregion
        #region Properties

        /// <summary>
        /// Gibt eine einzelne Instanz der Klasse zurück
        /// </summary>
        public static SecureMoveTask Instance
        {
            get
            {
                if (_instance == null && !inProgress)
                {
                    inProgress = true;
                    _instance = new SecureMoveTask
                    {
                        Id = guid,
                        Name = Resources.Properties.Strings.SecureMoveTask,
                        NameForAnalyser = String.Empty,
                        Description = Resources.Properties.Strings.SecureMoveTask,
                        ShowWhatToDelete = true,
                        DoNotResolveTargetObjects = true
                    };
                    AllTasks.Add(guid, _instance);
                }

                inProgress = false;
                return _instance;
            }
        }
        #endregion

        public static void Create()
        {
            if (_instance != null || inProgress) return;
            inProgress = true;
            _instance = new SecureMoveTask
            {
                Id = guid,
                Name = Resources.Properties.Strings.SecureMoveTask,
                NameForAnalyser = String.Empty,
                Description = Resources.Properties.Strings.SecureMoveTask,
                ShowWhatToDelete = true,
                DoNotResolveTargetObjects = true
            };
            AllTasks.Add(guid, _instance);
            inProgress = false;
        }
        #region Methods

        public override void AddObjectNamesToSelectedObjects(string[] objectsToAdd)
        {
            // A null array throws from the foreach. The paths are not otherwise checked or
            // deduplicated.
            foreach (var item in objectsToAdd)
            {
                XmlFileSystemObject obj = new XmlFileSystemObject
                {
                    ObjectType = (File.Exists(item)) ? XmlFileSystemObjectType.File : XmlFileSystemObjectType.Folder,
                    ObjectPath = item,
                    Size = 0
                };
                // Objects go to the shared _instance, and nothing is added if it has not been
                // built.
                _instance?.UserSelectedFileSystemObjects?.Add(obj);
            }
        }
        #endregion
    }
}
