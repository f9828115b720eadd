/*
 * Holds the singleton task for erasing files and folders chosen by the caller. The singleton can
 * be created through the Instance getter or through Create; both are guarded by a null check and
 * the inProgress flag, and both register it in AllTasks. Caller paths enter through
 * AddObjectNamesToSelectedObjects. The two-argument form can first replace each existing folder by
 * the entries DirectoryHelper resolves under it. It then hands the list to the override, which
 * turns each path into a File or Folder object with its size and adds it to the singleton's user
 * selection.
 */
using MelsaRa.SafeErase.FunctionNano.Configuration;
using MelsaRa.SafeErase.Resources.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelsaRa.SafeErase.FunctionNano
{
    [Serializable]
    public class DeleteFilesFoldersTask : BaseTask
    {
        public static Guid guid = new Guid("{690F2915-263C-4f05-8C1A-9BA28C1B29C8}");


        private static DeleteFilesFoldersTask _instance;
        /// <summary>
        /// While true, neither Instance nor Create builds a new object.
        /// </summary>
        private static bool inProgress;
        public static DeleteFilesFoldersTask Instance
        {
            get
            {
                // If creation is already in progress and no instance exists yet, this getter
                // returns null. It clears inProgress on every call.
                if (_instance == null && !inProgress)
                {
                    inProgress = true;
                    _instance = new DeleteFilesFoldersTask
                    {
                        Id = guid,
                        Name = Strings.DeleteFilesFoldersTaskName,
                        NameForAnalyser = string.Empty,
                        Description = Strings.DeleteFilesFoldersTaskDescription,
                        ShowWhatToDelete = true
                    };
                    AllTasks.Add(guid, _instance);
                }
                inProgress = false;
                return _instance;
            }
        }
        /// <summary>
        /// Performs the same creation as Instance but returns nothing. It does nothing if the
        /// singleton already exists or is being built.
        /// </summary>
        public static void Create()
        {
            if(_instance!=null || inProgress)
            {
                return;
            }
            inProgress = true;
            _instance = new DeleteFilesFoldersTask()
            {
                Id = guid,
                Name = Strings.DeleteFilesFoldersTaskName,
                NameForAnalyser = string.Empty,
                Description = Strings.DeleteFilesFoldersTaskDescription,
                ShowWhatToDelete = true
            };
            AllTasks.Add(guid, _instance);
            inProgress = false;
        }
        /// <summary>
        /// With checkReparsePoints set, each existing file path is kept and each existing folder is
        /// replaced by the paths of the objects DirectoryHelper resolves from it. Paths that are
        /// neither are dropped. If resolving a folder throws, the folder path itself is kept
        /// instead. Without the flag, the input passes through unchanged.
        /// </summary>
        public void AddObjectNamesToSelectedObjects(string[] objectsToAdd,bool checkReparsePoints)
        {
            if(checkReparsePoints)
            {
                List<string> objectsWithoutReparsePoints = new List<string>();
                foreach (var additionalObjectName in objectsToAdd)
                {
                    if(File.Exists(additionalObjectName))
                    {
                        objectsWithoutReparsePoints.Add(additionalObjectName);
                    }
                    else if(Directory.Exists(additionalObjectName))
                    {
                        try
                        {
                            foreach (var xmlFileSystemObject in DirectoryHelper.ResolveDirectoryToXmlFileSystemObjects(new DirectoryInfo(additionalObjectName)))
                            {
                                objectsWithoutReparsePoints.Add(xmlFileSystemObject.ObjectPath);
                            }
                        }
                        catch (Exception e)
                        {
                            objectsWithoutReparsePoints.Add(additionalObjectName);
                           
                        }
                        
                    }
                }
                objectsToAdd = objectsWithoutReparsePoints.ToArray();
            }
            AddObjectNamesToSelectedObjects(objectsToAdd);
        }
        /// <summary>
        /// Any path that is not an existing file is treated as a folder, including paths that do
        /// not exist. Objects go to the singleton's UserSelectedFileSystemObjects, not to this
        /// object's, and nothing is added while the singleton is null.
        /// </summary>
        public override void AddObjectNamesToSelectedObjects(string[] objectsToAdd)
        {
            foreach (var additionalObjectName in objectsToAdd)
			{
                if(File.Exists(additionalObjectName))
                {
                    XmlFileSystemObject obj = new XmlFileSystemObject()
                    {
                        ObjectType = XmlFileSystemObjectType.File,
                        ObjectPath = additionalObjectName,
                        Size = new FileInfo(additionalObjectName).Length,

                     };
                    _instance?.UserSelectedFileSystemObjects?.Add(obj);
                }
                else
                {
                    XmlFileSystemObject obj = new XmlFileSystemObject()
                    {
                        ObjectType = XmlFileSystemObjectType.Folder,
                        ObjectPath = additionalObjectName,
                        Size = Helper.GetDirectorySize(additionalObjectName, false),

                    };
                    _instance?.UserSelectedFileSystemObjects?.Add(obj);
                }
              
			}
        }
    }
}
