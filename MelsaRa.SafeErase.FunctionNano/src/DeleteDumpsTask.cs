/*
 * Provides the lazily created singleton for the crash-dump task. On first access it reads the dump
 * file path and the minidump folder from the CrashControl key under HKEY_LOCAL_MACHINE. It adds
 * the folder and the file, with their sizes, as predefined targets, then registers the task in
 * AllTasks. Each step has its own try block, so a failure in one step does not stop the next.
 */
using Microsoft.Win32;
using MelsaRa.SafeErase.Resources.Properties;
using System;
using System.IO;

namespace MelsaRa.SafeErase.FunctionNano
{
    [Serializable]
    public class DeleteDumpsTask : BaseTask
    {
        public static Guid guid = new Guid("{A6494044-D4CB-4214-8DAE-7862C230143B}");

        private static DeleteDumpsTask _instance;
        public static DeleteDumpsTask Instance
        {
            get
            {
                if(_instance!=null)
                    return _instance;
                _instance = new DeleteDumpsTask()
                {
                    Id = guid,
                    Name = Strings.DeleteDumpsTaskName,
                    NameForAnalyser = Strings.DeleteDumpsTaskNameForAnalyser,
                    Description = Strings.DeleteDumpsTaskName
                };
                _instance.Parent = DeleteWindowsAndAppFilesTask.Instance;
                // RegistryKey formats as its key name, so this yields
                // HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\CrashControl for
                // ReadFromRegistry.
                string regSubKey = string.Format(@"{0}\{1}", Registry.LocalMachine,
                            @"SYSTEM\CurrentControlSet\Control\CrashControl");
                string dumpFile = SettingClass_Legacy.ReadFromRegistry(regSubKey, "DumpFile", false);
                string minidumpDirectory = SettingClass_Legacy.ReadFromRegistry(regSubKey, "MinidumpDir", false);
                // Used for both targets. The dump file's length replaces the folder size only when
                // that file exists and its length can be read.
                long size = 0;
                try
                {
                    size = Helper.GetDirectorySize(minidumpDirectory,false);
          
                    XmlFileSystemObject xmlFolder = new XmlFileSystemObject(minidumpDirectory, XmlFileSystemObjectType.Folder, true, size);
                    _instance.PredefinedFileSystemObjects?.Add(xmlFolder);
                }
                catch
                {
                }
                try
                {
                    if (File.Exists(dumpFile))
                    {
                        size = new FileInfo(dumpFile).Length;
                    }
                }
                catch
                {
                }
                try
                {
                    XmlFileSystemObject xmlFile = new XmlFileSystemObject(dumpFile, XmlFileSystemObjectType.File, true, size);
                    _instance.PredefinedFileSystemObjects?.Add(xmlFile);
                }
                catch
                {
                }

                AllTasks.Add(guid, _instance);
                return _instance;
            }
        }
        
    }
}
