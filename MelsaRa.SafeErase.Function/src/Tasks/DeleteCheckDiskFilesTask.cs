/*
 * Lazily builds one shared task whose single predefined target is a pattern for .chk files one
 * folder below the system drive root. It attaches the task beneath the Windows-and-app-files task
 * and registers it in AllTasks. The target is added only when the SystemDrive environment variable
 * is set; otherwise the task is registered with no targets.
 */
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Resources.Properties;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.SafeErase.Function.Tasks
{
    [Serializable]
    public class DeleteCheckDiskFilesTask : BaseTask
    {
        private static DeleteCheckDiskFilesTask? _instance;

        public static readonly Guid TaskGuid = new("{DD7185DC-26A5-49f3-9877-83F552E54B15}");

        public static DeleteCheckDiskFilesTask Instance
        {
            get
            {
                if (_instance != null)
                    return _instance;

                #region PredefinedFileSystemObjects
                // As in the other tasks, _instance is assigned before Parent is read, so a
                // reentrant access to Instance returns this object.
                _instance = new()
                {
                    Id = TaskGuid,
                    Name = Strings.DeleteCheckDiskFilesTaskName,
                    NameForAnalyser = Strings.DeleteCheckDiskFilesTaskNameForAnalyser,
                    Description = Strings.DeleteCheckDiskFilesTaskName
                };
                _instance.Parent = DeleteWindowsAndAppFilesTask.Instance;
                long size = 0;

                try
                {
                    // Dynamisch C:-Laufwerk ermitteln, falls möglich
                    string systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
                    if (!string.IsNullOrEmpty(systemDrive))
                    {
                        // With SystemDrive "C:" the pattern becomes C:\*\*.chk, meaning any .chk
                        // file inside any first-level folder of the drive.
                        string chkFilePattern = systemDrive + @"\*\*.chk";
                        try
                        {
                            var fi = new FileInfo(chkFilePattern);
                            // The size comes from a FileInfo built on the pattern string itself;
                            // when that throws, the inner catch logs and keeps 0, and the target
                            // is still added below.
                            size = fi.Length;
                        }
                        catch (Exception ex)
                        {
                            Log?.Error(ex, $"Failed to get size for check disk files pattern: {chkFilePattern}");
                            size = 0; // Fallback to 0 if size cannot be determined
                        }
                        _instance.PredefinedEraseTargets?.Add(new FileTarget(chkFilePattern, size));
                    }
                }
                catch (Exception ex)
                {
                    Log?.Error(ex, "Failed to initialize DeleteCheckDiskFilesTask predefined file system objects");
                }
                #endregion
                AllTasks.Add(TaskGuid, _instance);
                return _instance;
            }
        }
        public DeleteCheckDiskFilesTask()
        { }
    }
}
