/*
 * Builds the single task that lists Explorer's thumbnail and icon cache databases for erasure,
 * places it under DeleteWindowsAndAppFilesTask and registers it in AllTasks. The Instance getter
 * assigns _instance first, then sets Parent, then calls AddPredefinedObject once for each file
 * pattern. AddPredefinedObject writes into _instance, so it adds nothing if it is called before
 * the getter has assigned it.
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
    public class DeletePicturePreviewCacheTask : BaseTask
    {
        #region Fields

        public static Guid guid = new Guid("{43CBED62-5958-427e-B0DA-3E731C248238}");
        private static DeletePicturePreviewCacheTask _instance;
        #endregion
        #region Properties

        /// <summary>
        /// Scans only the top level of LocalApplicationData\Microsoft\Windows\Explorer for names
        /// matching fileFilter and adds each match as a file object with its current length. If the
        /// folder is missing or access is denied, the scan ends without a message; if a single file
        /// fails, it is skipped and the rest continue.
        /// </summary>
        public static void AddPredefinedObject(string fileFilter)
        {
            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string explorerPath = @"Microsoft\Windows\Explorer";
                string basepath = Path.Combine(localAppData, explorerPath);
                var files = Directory.EnumerateFiles(basepath, fileFilter);
                foreach (string fileName in files)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(fileName);
                        long size = fileInfo.Length;
                        _instance?.PredefinedFileSystemObjects?.Add(new XmlFileSystemObject(fileName, XmlFileSystemObjectType.File, size));
                    }
                    catch { }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Gibt eine einzelne Instanz der Klasse zurück
        /// </summary>
        public static DeletePicturePreviewCacheTask Instance
        {
            get
            {
                if (_instance != null)
                    return _instance;

                _instance = new DeletePicturePreviewCacheTask
                {
                    Id = guid,
                    Name = Resources.Properties.Strings.DeletePicturePreviewCacheTaskName,
                    NameForAnalyser = Resources.Properties.Strings.DeletePicturePreviewCacheTaskNameForAnalyser,
                    Description = Resources.Properties.Strings.DeletePicturePreviewCacheTaskDescription
                };
                // _instance is assigned before the parent is resolved. When the parent's getter
                // then asks for this task as a child, it receives this object instead of building
                // another.
                _instance.Parent = DeleteWindowsAndAppFilesTask.Instance;

                // The pattern thumbcache_*.db matches names such as thumbcache_256.db. Both calls
                // add to the same predefined list.
                AddPredefinedObject("thumbcache_*.db");
                AddPredefinedObject("iconcache_*.db");
                AllTasks.Add(guid, _instance);
                return _instance;
            }
        }
        #endregion

        #region Methods

        #endregion Methods
    }

}
