/*
 * Provides the lazily created singleton for the Flash temp-file task. On first access it takes its
 * names from resource strings and sets DeleteWindowsAndAppFilesTask as its parent. It then adds
 * two fixed subfolders of the roaming application-data folder, with their measured sizes, as
 * predefined folder targets, and registers the task in AllTasks. Later accesses return the same
 * object.
 */
using System;
using System.IO;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.FunctionNano
{
    [Serializable]
    public class DeleteAdobeFlashTask : BaseTask
    {
        public static Guid guid = new Guid("{422D4FFE-172D-4b66-839C-6665917E2F5B}");

        private static DeleteAdobeFlashTask _instance;
        public static DeleteAdobeFlashTask Instance
        {
            get
            {
                if (_instance != null)
                    return _instance;
                _instance = new DeleteAdobeFlashTask()
                {
                    Id = guid,
                    Name = Strings.DeleteFlashTempFilesTaskName,
                    NameForAnalyser = Strings.DeleteFlashTempFilesTaskNameForAnalyser,
                    Description = Strings.DeleteFlashTempFilesTaskDescription
                };
                // Reading the parent's Instance can create and register that task as well.
                _instance.Parent = DeleteWindowsAndAppFilesTask.Instance;
                // Both folders share one try block, so if measuring or adding the first one
                // throws, the second is not added either; the exception is swallowed.
                try
                {
                    string appDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                    string adobe = System.IO.Path.Combine(appDataFolder, @"Adobe\Flash Player");
                    string adobe2 = System.IO.Path.Combine(appDataFolder, @"Macromedia\Flash Player");
                    long size2 = Helper.GetDirectorySize(adobe, false);
                    XmlFileSystemObject adobeObject = new XmlFileSystemObject(adobe, XmlFileSystemObjectType.Folder, true, size2);
                    _instance.PredefinedFileSystemObjects?.Add(adobeObject);
                    size2 = Helper.GetDirectorySize(adobe2, false);
                    XmlFileSystemObject adobeObject2 = new XmlFileSystemObject(adobe2, XmlFileSystemObjectType.Folder, true, size2);
                    _instance.PredefinedFileSystemObjects?.Add(adobeObject2);
                }
                catch (Exception ex)
                {

                }

                
                // Reached only on first access, so this Guid is added to AllTasks once.
                AllTasks.Add(guid, _instance);
                return _instance;
            }
        }

    }
}
