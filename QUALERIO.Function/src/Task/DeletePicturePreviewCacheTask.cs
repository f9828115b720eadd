/*
 * Lazily builds one shared task for the Explorer cache files under
 * LocalApplicationData\Microsoft\Windows\Explorer. Every file matching thumbcache_*.db or
 * iconcache_*.db becomes its own file object carrying its length. Registration in
 * BaseTask.AllTasks by guid follows both scans.
 */
using System;
using System.IO;
using FunctionCore;
using QUALERIO.Function.Xml;

namespace QUALERIO.Function.Task {
    [Serializable]
    public class DeletePicturePreviewCacheTask : FunctionCore.BaseTask {

        private static DeletePicturePreviewCacheTask _instance;

        /// <summary>
        /// Requires _instance to be set already, and adds one object per matching file. A failure
        /// on one file skips only that file. A failure to enumerate, such as a missing folder, adds
        /// nothing for this pattern.
        /// </summary>
        public static void AddPredefinedObject(string fileFilter) {
            try {
                string profilePath = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string baseCachePath = @"Microsoft\Windows\Explorer";
                foreach (string item in Directory.EnumerateFiles(Path.Combine(profilePath,
                    baseCachePath), fileFilter)) {
                    try {
                        long size = new FileInfo(item).Length;
                        _instance.PredefinedFileSystemObjects.Add(new FunctionCore.XmlFileSystemObject(item, FunctionCore.XmlFileSystemObjectType.File, size));
                    } catch {
                    }
                }
            } catch {
            }
        }

        public static DeletePicturePreviewCacheTask Instance {
            get {
                if (_instance == null) {

                    _instance = new DeletePicturePreviewCacheTask {
                        Id = guid,
                        Name = Strings.DeletePicturePreviewCacheTaskName,
                        NameForAnalyser = Strings.DeletePicturePreviewCacheTaskNameForAnalyser,
                        Description = Strings.DeletePicturePreviewCacheTaskDescription
                    };
                    _instance.Parent = System.Reflection.Assembly.GetCallingAssembly().FullName.Contains("alnotia") ? DeleteWindowsAndAppFilesTask.Instance : null;



                    // The files are listed once, when the instance is built; cache files created
                    // later are not picked up by these calls.
                    AddPredefinedObject("thumbcache_*.db");
                    AddPredefinedObject("iconcache_*.db");
                    FunctionCore.BaseTask.AllTasks.Add(guid, _instance);
                }
                return _instance;
            }
        }

        public static Guid guid = new Guid("{43CBED62-5958-427e-B0DA-3E731C248238}");
    }
}
