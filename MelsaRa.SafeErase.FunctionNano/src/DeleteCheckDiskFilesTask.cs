/*
 * Provides the lazily created singleton for the check-disk file task. On first access it sets its
 * names from resources and DeleteWindowsAndAppFilesTask as parent. It adds a wildcard .chk file
 * pattern on the system drive as its only predefined target, then registers the task in AllTasks.
 */
using System;

using System.IO;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.FunctionNano
{
    [Serializable]
    public class DeleteCheckDiskFilesTask : BaseTask
    {
        public static Guid Guid = new Guid("{DD7185DC-26A5-49f3-9877-83F552E54B15}");

        private static DeleteCheckDiskFilesTask _instance;
        public static DeleteCheckDiskFilesTask Instance
        {
            get
            {
                if (_instance != null)
                    return _instance;
                _instance = new DeleteCheckDiskFilesTask()
                {
                    Id = Guid,
                    Name = Strings.DeleteCheckDiskFilesTaskName,
                    NameForAnalyser = Strings.DeleteCheckDiskFilesTaskNameForAnalyser,
                    Description = Strings.DeleteCheckDiskFilesTaskName
                };
                _instance.Parent = DeleteWindowsAndAppFilesTask.Instance;
                // Stays 0 if the length cannot be read; the target is still added below because
                // the two steps use separate try blocks.
                long length = 0;
                try
                {
                    length = new FileInfo(Environment.GetEnvironmentVariable("SystemDrive") + @"\*\*.chk").Length;
                }
                catch
                { }
                try
                {
                    // The path is built from the SystemDrive environment variable; for example, C:
                    // gives C:\*\*.chk, stored as a File object.
                    XmlFileSystemObject xmlFile = new XmlFileSystemObject(Environment.GetEnvironmentVariable("SystemDrive") + @"\*\*.chk", XmlFileSystemObjectType.File, true, length);
                    _instance.PredefinedFileSystemObjects?.Add(xmlFile);
                }
                catch {; }
                

                AllTasks.Add(Guid, _instance);
                return _instance;
            }
        }

    }
}
