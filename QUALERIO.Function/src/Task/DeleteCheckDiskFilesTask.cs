/*
 * Lazily creates one shared task that targets files matching the pattern %SystemDrive%\*\*.chk,
 * given as a single wildcard path, and registers it in BaseTask.AllTasks by Guid. Its parent is
 * DeleteWindowsAndAppFilesTask only when the calling assembly's full name contains "alnotia".
 * CanBeSecurelyDeleted answers from the system drive alone: it must be set and must map to a
 * region.
 */
using System;
using System.IO;
using FunctionCore;
using QUALERIO.Function.Xml;

namespace QUALERIO.Function.Task {
    [Serializable]
    public class DeleteCheckDiskFilesTask : FunctionCore.BaseTask {

        private static DeleteCheckDiskFilesTask _instance;

        public static DeleteCheckDiskFilesTask Instance {
            get {
                if (_instance == null) {
                    _instance = new DeleteCheckDiskFilesTask {
                        Id = Guid,
                        Name = Strings.DeleteCheckDiskFilesTaskName,
                        NameForAnalyser = Strings.DeleteCheckDiskFilesTaskNameForAnalyser,
                        Description = Strings.DeleteCheckDiskFilesTaskName
                    };
                    // GetCallingAssembly reflects whoever reads this getter first, so the parent
                    // depends on that first caller; later reads return the instance built then.
                    _instance.Parent = System.Reflection.Assembly.GetCallingAssembly().FullName.Contains("alnotia") ? DeleteWindowsAndAppFilesTask.Instance : null;

                    long size = 0;
                    try {
                        // If reading a length here fails for any reason, size stays 0 and the
                        // pattern is still added below with that size.
                        size = new System.IO.FileInfo(System.Environment.GetEnvironmentVariable("SystemDrive") + @"\*\*.chk").Length;

                    } catch {
                    }
                    // This is kept apart from the size lookup, so a failed size read does not stop
                    // the pattern from being added.
                    try {
                        _instance.PredefinedFileSystemObjects.Add(new FunctionCore.XmlFileSystemObject(System.Environment.GetEnvironmentVariable("SystemDrive") + @"\*\*.chk", FunctionCore.XmlFileSystemObjectType.File, true, size));

                    } catch {
                    }
                    FunctionCore.BaseTask.AllTasks.Add(Guid, _instance);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Key used both as the task Id and as its entry in AllTasks.
        /// </summary>
        public static Guid Guid = new Guid("{DD7185DC-26A5-49f3-9877-83F552E54B15}");


        /// <summary>
        /// Returns CheckResult false when the system drive or its region cannot be found,
        /// otherwise true.
        /// </summary>
        public override FunctionCore.XmlFileSystemObject.SecureDeletionCheckResult CanBeSecurelyDeleted {
            // Only the first character of SystemDrive is used as the drive letter; for example
            // "C:" gives 'C'. A null region from GetRegionByDriveLetter means the drive cannot be
            // handled.
            get {
                string systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
                // This check must come before systemDrive[0], because indexing an empty string
                // would throw.
                if (String.IsNullOrEmpty(systemDrive))
                    return new FunctionCore.XmlFileSystemObject.SecureDeletionCheckResult {
                        CheckResult = false,
                    };

                if (FunctionCore.XmlFileSystemObject.GetRegionByDriveLetter(systemDrive[0]) == null)
                    return new FunctionCore.XmlFileSystemObject.SecureDeletionCheckResult {
                        CheckResult = false,
                    };
                return new FunctionCore.XmlFileSystemObject.SecureDeletionCheckResult { CheckResult = true };
            }
        }



    }

}
