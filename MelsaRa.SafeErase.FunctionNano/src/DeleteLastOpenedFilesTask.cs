using System;
using MelsaRa.SafeErase.Bases;
using MelsaRa.SafeErase.FunctionNano.Config;

namespace MelsaRa.SafeErase.FunctionNano
{
    /// <summary>
    /// Task zur Verwaltung der zu löschenden Dateien
    /// </summary>
    [Serializable]
    public class DeleteLastOpenedFilesTask : BaseTask
    {
        #region Fields

        public static Guid guid = new Guid("{F7E6964F-4030-4eec-A251-5B30C4413F15}");
        private static DeleteLastOpenedFilesTask _instance;
        #endregion
        #region Properties

        /// <summary>
        /// Gibt eine einzelne Instanz der Klasse zurück
        /// </summary>
        public static DeleteLastOpenedFilesTask Instance
        {
            get
            {
                if (_instance != null)
                    return _instance;

                // Parent resolves DeleteWindowsAndAppFilesTask.Instance, which in turn requests
                // this task as a child; _instance is assigned before that, so the nested request
                // returns the existing instance.
                _instance = new DeleteLastOpenedFilesTask
                {
                    Id = guid,
                    Name = Resources.Properties.Strings.DeleteLastOpenedFilesTaskName,
                    NameForAnalyser = Resources.Properties.Strings.DeleteLastOpenedFilesTaskNameForAnalyser,
                    Description = Resources.Properties.Strings.DeleteLastOpenedFilesTaskDescription
                };
                _instance.Parent = DeleteWindowsAndAppFilesTask.Instance;

                // A missing or unreadable Recent folder leaves the task without predefined objects
                // instead of failing construction.
                try
                {
                    string recentFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
                    long size = Helper.GetDirectorySize(recentFolderPath, false);
                    XmlFileSystemObject obj = new XmlFileSystemObject(recentFolderPath, XmlFileSystemObjectType.Folder, true, size);
                    _instance.PredefinedFileSystemObjects?.Add(obj);
                }
                catch { }

                // This line is reached once for this guid, as AllTasks.Add rejects duplicates.
                AllTasks.Add(guid, _instance);
                return _instance;
            }
        }
        #endregion

        #region Methods

        #endregion Methods
    }
}
