/*
 * Lazily builds one shared task for crash dump data. Its locations are read from the CrashControl
 * key under ControlSet001 in the local machine registry: MinidumpDir is added as a directory and
 * DumpFile as a file, each with a size. The task is registered in BaseTask.AllTasks by guid. It
 * gets DeleteWindowsAndAppFilesTask as parent only for callers whose assembly name contains
 * "alnotia".
 */
using System;
using System.Globalization;
using System.IO;

using FunctionCore;
using QUALERIO.Function.Xml;

namespace QUALERIO.Function.Task {
    [Serializable]
    public class DeleteDumpsTask : FunctionCore.BaseTask {

        private static DeleteDumpsTask _instance;

        public static DeleteDumpsTask Instance {
            get {
                if (_instance == null) {
                    _instance = new DeleteDumpsTask {
                        Id = guid,
                        Name = Strings.DeleteDumpsTaskName,
                        NameForAnalyser = Strings.DeleteDumpsTaskNameForAnalyser,
                        Description = Strings.DeleteDumpsTaskName
                    };
                    _instance.Parent = System.Reflection.Assembly.GetCallingAssembly().FullName.Contains
    ("alnotia")
                                     ? DeleteWindowsAndAppFilesTask.Instance
                                     : null;
                    // The key path is the hive's name joined to the subkey, giving
                    // "HKEY_LOCAL_MACHINE\SYSTEM\ControlSet001\Control\CrashControl";
                    // RegistryKey.ToString returns the key's name.
                    string dumpFile = FunctionCore.SettingsClass.ReadFromRegistry(
                        string.Format(CultureInfo.CurrentCulture, "{0}\\{1}",
                            Microsoft.Win32.Registry.LocalMachine,
                            @"SYSTEM\ControlSet001\Control\CrashControl"),
                        "DumpFile", false);
                    string minidumpDir = FunctionCore.SettingsClass.ReadFromRegistry(
                        string.Format(CultureInfo.CurrentCulture, "{0}\\{1}",
                            Microsoft.Win32.Registry.LocalMachine,
                            @"SYSTEM\ControlSet001\Control\CrashControl"),
                        "MinidumpDir", false);

                    // Each object is added in its own try block, so a missing or unreadable
                    // minidump folder does not keep the dump file from being listed.
                    long size = 0;
                    try {
                        _instance.PredefinedFileSystemObjects.Add(new FunctionCore.XmlFileSystemObject(minidumpDir,
                            FunctionCore.XmlFileSystemObjectType.Directory, true,
                            size = FunctionCore.Helper.GetDirectorySize(minidumpDir, false)));
                    } catch {
                    }
                    try {
                        // FileInfo.Length throws when the file does not exist; that exception is
                        // ignored here.
                        size = new FileInfo(dumpFile).Length;
                    } catch {
                    }
                    try {
                        _instance.PredefinedFileSystemObjects.Add(new FunctionCore.XmlFileSystemObject(dumpFile,
                            FunctionCore.XmlFileSystemObjectType.File, true, size));
                    } catch {
                    }

                    // Registration follows both attempts, so the task is listed even when neither
                    // object could be added.
                    FunctionCore.BaseTask.AllTasks.Add(guid, _instance);
                }
                return _instance;
            }
        }

        public static Guid guid = new Guid("{A6494044-D4CB-4214-8DAE-7862C230143B}");
    }

}
