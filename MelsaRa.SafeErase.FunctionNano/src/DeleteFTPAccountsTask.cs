/*
 * Provides the lazily created singleton whose only predefined target is the current user's FTP key
 * in the registry. On first access it also sets DeleteWindowsAndAppFilesTask as its parent and
 * registers the task in AllTasks.
 */
using System;
using MelsaRa.SafeErase.Resources.Properties;
using Microsoft.Win32;

namespace MelsaRa.SafeErase.FunctionNano
{
    [Serializable]
    public class DeleteFTPAccountsTask : BaseTask
    {
        public static Guid guid = new Guid("{B2B12E19-6D2B-4c65-B446-6B9F42AA42A8}");

        private static DeleteFTPAccountsTask _instance;
        public static DeleteFTPAccountsTask Instance
        {
            get
            {
                if (_instance != null)
                    return _instance;
                _instance = new DeleteFTPAccountsTask()
                {
                    Id = guid,
                    Name = Strings.DeleteFTPAccountsTaskName,
                    NameForAnalyser = Strings.DeleteFTPAccountsTaskNameForAnalyser,
                    Description = Strings.DeleteFTPAccountsTaskName

                };
                _instance.Parent = DeleteWindowsAndAppFilesTask.Instance;
                // A RegistryKey object has no case in BaseTask.ResolveTargetObjects, so it appears
                // in PredefinedAndUserTargetObjects but not in that method's result.
                XmlFileSystemObject foo = new XmlFileSystemObject(@"HKEY_CURRENT_USER\Software\Microsoft\FTP\", XmlFileSystemObjectType.RegistryKey, true);
                _instance.PredefinedFileSystemObjects?.Add(foo);
                AllTasks.Add(guid, _instance);
                return _instance;
            }
        }

    }
}
